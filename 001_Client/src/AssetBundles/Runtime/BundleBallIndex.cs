/*
 * Holds the serialized list of bundle balls and, after Unity deserializes it, indexes them by name
 * so BallByName can find them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace AssetBundles.Runtime
{
    [Serializable]
    public class BundleBallIndex : ISerializationCallbackReceiver
    {
		public const string ALL_BUNDLES_BALL_NAME = "_All_";
		public const string CAT3_BUNDLES_BALL_NAME = "MAIN";
        public const string START_BALL_NAME = "START";


		public BundleBall[] Balls;

        [NonSerialized]
        private Dictionary<string, BundleBall> ballsDict;

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            initDict();
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }

        private void initDict()
        {
            ballsDict = new Dictionary<string, BundleBall>();
            for (int i = 0, size = Balls.Length; i < size; i++)
            {
                // If two balls share a name, the later one wins.
                ballsDict[Balls[i].Name] = Balls[i];
            }
        }

        /// <summary>
        /// Relies on the dictionary built during deserialization, and returns the type's default
        /// when the name is unknown.
        /// </summary>
        public BundleBall BallByName(string name)
        {
            BundleBall ball;
            ballsDict.TryGetValue(name, out ball);
            return ball;
        }
    }
}

/*
 * Tracks the load state of one bundle ball: the set of its bundles reported loaded, a Ready flag,
 * and a reference count that starts at 1 for the creator.
 */
using AssetBundles.Runtime;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AssetBundlesRuntime
{
    public class LoadedBundleBall {
        public LoadedBundleBall(BundleBall ball)
        {
            this.ball = ball;
            ready = false;
            refCount = 1;
        }

        public bool Ready
        {
            get { return ready; }
        }

        public void SetBundleLoaded(string bundleName)
        {
            loadedBundles.Add(bundleName);
            
            // The count check skips the scan until enough names have arrived, and the scan then
            // confirms each listed bundle, since the set may hold names outside the ball. Example:
            // for [a, b], loading a leaves the ball not ready and loading b sets Ready.
            if (loadedBundles.Count >= ball.AssetBundles.Length)
            {
                ready = true;
                for (int i = 0, count = ball.AssetBundles.Length; i < count; i++)
                {
                    if (!loadedBundles.Contains(ball.AssetBundles[i]))
                    {
                        ready = false;
                        break;
                    }
                }
            }
        }


        BundleBall ball;

        HashSet<string> loadedBundles = new HashSet<string>();

        int refCount;
        bool ready;

        public void Retain()
        {
            ++refCount;
        }

        /// <summary>
        /// Returns true when the count reaches exactly zero.
        /// </summary>
        public bool Release()
        {
            --refCount;
            return refCount == 0;
        }

    }
}

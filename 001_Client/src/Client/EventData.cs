/*
 * One timed animation event: a function name, the normalized time it fires at, and a string
 * argument.
 */
using System;

namespace Client
{
    [Serializable]
    public struct EventData
    {
        public string FunctionName;
        public float NormalizedTime;
        public string StringParameter;

        public EventData(string functionName, float normalizedTime, string stringParameter)
        {
            this.FunctionName = functionName;
            this.NormalizedTime = normalizedTime;
            this.StringParameter = stringParameter;
        }

        /// <summary>
        /// Exact equality of every field, including the float time, with no tolerance.
        /// </summary>
        public bool IsEqual(EventData eventData)
        {
            return FunctionName == eventData.FunctionName && NormalizedTime == eventData.NormalizedTime && StringParameter == eventData.StringParameter;
        }
    }
}

/*
 * Field marker attribute, derived from PropertyAttribute, placed on AnimationStateController.Key.
 */
using System;
using UnityEngine;

namespace Client
{
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class AnimationKeyAttribute : PropertyAttribute
    {
    }
}

/*
 * Field attribute that stores the names passed in as IgnoreNames; with no arguments the array is
 * empty.
 */
using System;
using UnityEngine;
 
[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public class NavigationAreaName : PropertyAttribute
{
    public string[] IgnoreNames;

    public NavigationAreaName(params string[] ignoreNames)
    {
        IgnoreNames = ignoreNames;
    }
}

/*
 * Marker attribute for serialized fields; it carries no data or behaviour of its own.
 */
using UnityEngine;

public class AssetsOnly : PropertyAttribute
{

}

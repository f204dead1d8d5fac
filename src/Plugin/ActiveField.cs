/*
 * Holds one active field's owner id, geometry, 3D vertices and group id; the group id defaults to
 * empty.
 */
using BaseProtection.Core;
using UnityEngine;

namespace BaseProtection.Plugin
{
    internal sealed class ActiveField
    {
        internal long OwnerId;
        internal FieldGeometry Geometry;
        internal Vector3[] Vertices;
        internal string GroupId = "";
    }
}

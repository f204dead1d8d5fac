/*
 * Holds a field outline's stone points, draft flag and group id.
 */
using BaseProtection.Core;

namespace BaseProtection.Plugin
{
    internal sealed class FieldOutline
    {
        internal Point2[] Stones;
        internal bool IsDraft;
        internal string GroupId = "";
    }
}

/*
 * Marker attribute for methods; it carries no data.
 */
using System;

namespace Blocks
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MessageHandleAttribute : Attribute
    {
    }
}

/*
 * Marker attribute for classes; it carries no data.
 */
using System;

namespace Blocks
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MessageReceiverAttribute : Attribute
    {
    }
}

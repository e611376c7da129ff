/*
 * Declares an empty attribute whose presence alone is the marker.
 */
using System;

namespace InstanceManagerCLI
{
    internal sealed class ConfirmValueAttribute : Attribute
    {
    }
}

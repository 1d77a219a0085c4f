/*
 * Supplies the current time as both UTC and local time through an interface.
 */
using System;

namespace MeshServersCommon.code
{
    public interface ITimeProvider
    {
        DateTime UtcNow();
        DateTime Now();
    }
}

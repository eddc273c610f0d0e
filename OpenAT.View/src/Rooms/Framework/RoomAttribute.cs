using System;

namespace OpenAT.View.Rooms.Framework;

/// <summary>Marks a room class with the id (or ids) it answers to.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RoomAttribute : Attribute
{
    /// <summary>
    /// One attribute per id; a class with several attributes answers to each of them.
    /// </summary>
    public readonly int Id;

    public RoomAttribute(int id)
    {
        Id = id;
    }
}

/*
 * Holds a named, weighted profile group that serializes under camelCase JSON keys and compares by
 * value on its id, name and weight.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Profiles;

public class ProfileGrouping(Guid groupId, string groupName, uint weight)
{
    [JsonPropertyName("groupId")]
    public Guid GroupId { get; set; } = groupId;

    [JsonPropertyName("groupName")]
    public string GroupName { get; set; } = groupName;

    [JsonPropertyName("weight")]
    public uint Weight { get; set; } = weight;

    public override bool Equals(object? obj)
    {
        if (obj is null)
            return false;

        if (ReferenceEquals(this, obj))
            return true;

        // The exact type match keeps a derived instance from ever equaling a base one, so equality
        // stays symmetric.
        return obj.GetType() == GetType() && Equals(obj as ProfileGrouping);
    }

    private bool Equals(ProfileGrouping other) =>
        GroupId.Equals(other.GroupId) && GroupName == other.GroupName && Weight == other.Weight;

    public override int GetHashCode() => HashCode.Combine(GroupId, GroupName, Weight);
    /// <summary>
    /// The static object.Equals returns true when both sides are null and false when only one is;
    /// otherwise it calls the override above.
    /// </summary>
    public static bool operator ==(ProfileGrouping left, ProfileGrouping right) => Equals(left, right);

    public static bool operator !=(ProfileGrouping left, ProfileGrouping right) => !Equals(left, right);
}

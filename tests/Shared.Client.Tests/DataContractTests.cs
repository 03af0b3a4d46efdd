/*
 * Checks value equality and JSON reading for ProfileGrouping and ReadyParams, and checks that
 * Serializer reports malformed JSON as a FormatException.
 */
using System;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Profiles;
using Shared.Utility.Json;
using Xunit;

namespace Shared.Client.Tests;

public class DataContractTests
{
    /// <summary>
    /// A fresh Guid each run shows equality depends on the values given, not on a fixed id.
    /// </summary>
    private static readonly Guid Id = Guid.NewGuid();

    /// <summary>
    /// A subtype with the same values, used to show that equality also requires the exact same
    /// type.
    /// </summary>
    private class DerivedGrouping(Guid groupId, string groupName, uint weight) : ProfileGrouping(groupId, groupName, weight);

    [Fact]
    public void ProfileGroupingEqualityComparesAllValuesAndExactType()
    {
        var group = new ProfileGrouping(Id, "Office", 2);
        var same = new ProfileGrouping(Id, "Office", 2);

        Assert.True(group == same);
        Assert.Equal(group.GetHashCode(), same.GetHashCode());
        Assert.True(group != new ProfileGrouping(Id, "Office", 3));
        Assert.True(group != new ProfileGrouping(Id, "Home", 2));
        // Both directions are checked because a type-exact Equals must refuse the subtype
        // whichever side calls it.
        Assert.False(group.Equals(new DerivedGrouping(Id, "Office", 2)));
        Assert.False(new DerivedGrouping(Id, "Office", 2).Equals(group));
        // The operators must handle null on either side without throwing, and two nulls compare
        // equal.
        Assert.False(group == null);
        Assert.False(null == group);
        Assert.True((ProfileGrouping)null == null);
    }

    [Fact]
    public void ProfileGroupingIsReadFromItsJsonKeys()
    {
        // The JSON keys are camelCase (groupId, groupName, weight), and the result must equal a
        // constructed grouping.
        var group = Serializer.ToObject<ProfileGrouping>($"{{\"groupId\":\"{Id}\",\"groupName\":\"Office\",\"weight\":2}}", null);

        Assert.Equal(new ProfileGrouping(Id, "Office", 2), group);
    }

    [Fact]
    public void ReadyParamsIsReadIntoItsFields()
    {
        var ready = Serializer.ToObject<ReadyParams>("{\"storedSettingsBlob\":\"blob\",\"autoLogin\":true}", null);

        Assert.Equal("blob", ready.StoredSettingsBlob);
        Assert.True(ready.AutoLogin);
    }

    [Fact]
    public void MalformedJsonGivesFormatException()
    {
        // The JSON breaks off after a key, and this must come out as FormatException rather than
        // another error.
        Assert.Throws<FormatException>(() => Serializer.ToObject<ReadyParams>("{\"autoLogin\":", null));
    }
}

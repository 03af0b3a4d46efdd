/*
 * Two plain data holders with no behaviour: one pairs a profile-switching status with the time it
 * was recorded; the other carries update flags that start false, plus an optional error message
 * and an optional update link.
 */
using System;

namespace Shared.Client.App
{
    public class SwitchingProfileInformation
    {
        public ProfileSwitching SwitchingStatus { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }
    public class UpdateClientData
    {
        public bool HasPendingVersionUpdate { get; set; } = false;
        public bool IsClientUpdating { get; set; } = false;
        public bool IsDownloading { get; set; } = false;
        public bool HasError { get; set; } = false;
        public string? ErrorMessage { get; set; }
        public bool IsUpgradableGnomeSoftware { get; set; }
        public string? UpdateLink { get; set; } = null;
    }
}

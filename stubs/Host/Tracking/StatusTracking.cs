// Stand-in for the host application's application status contracts: a provider may say that the
// foreground process is active, or active but private (not to be recorded in detail).
using System;

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Active,
        ActiveButPrivate,
    }

    public enum ApplicationStatusPriority
    {
        Lower,
        Normal,
        Higher,
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }

    /// <summary>Providers of a higher priority are asked first; the first status given wins.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; } = ApplicationStatusPriority.Normal;
    }
}

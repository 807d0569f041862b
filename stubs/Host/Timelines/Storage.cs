// Stand-in for the host application's storage services that the timeline parts call: the
// protection of a stored password, and the saving of a timeline.
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Plugins.Timelines;

namespace Oblatix.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's protection of a stored password (encrypted at rest in the host).</summary>
    public interface IPE
    {
        string Decrypt(string protectedValue);
    }

    /// <summary>Plain stand-in: the stored password is kept as it is.</summary>
    public class PlainPasswordProtection : IPE
    {
        public string Decrypt(string protectedValue) => protectedValue;
    }
}

namespace Oblatix.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves a timeline; the saved timeline comes back with a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            return Task.FromResult(timeline);
        }
    }
}

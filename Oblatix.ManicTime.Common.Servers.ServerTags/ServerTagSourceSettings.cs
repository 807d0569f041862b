/*
 * Per-instance settings: the server id and an optional refresh interval in seconds.
 */
using Oblatix.ManicTime.Common.TagSources;

namespace Oblatix.ManicTime.Common.Servers.ServerTags;

public class ServerTagSourceSettings : ITagSourceSettings
{
    public string ServerId { get; set; }
    public int? TagRefreshInterval { get; set; }
}

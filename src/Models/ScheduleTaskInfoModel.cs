/*
 * Reports one scheduled sync task's state for display, where Exists tells a missing task apart
 * from one that is present but disabled.
 */
using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Models;

/// <summary>
/// State of a scheduled sync task.
/// </summary>
public record ScheduleTaskInfoModel : BaseNopModel
{
    public string Name { get; set; }
    public bool Exists { get; set; }
    public bool Enabled { get; set; }
    public int IntervalMinutes { get; set; }
    public DateTime? LastStart { get; set; }
    public DateTime? LastSuccess { get; set; }
}

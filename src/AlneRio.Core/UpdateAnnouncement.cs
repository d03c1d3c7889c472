namespace AlneRio.Core;

/// <summary>When a release is announced in the notification centre.</summary>
public static class UpdateAnnouncement
{
	/// <summary>How long before a critical update that is still waiting is mentioned again.</summary>
	public static readonly TimeSpan CriticalReminder = TimeSpan.FromHours(4);

	/// <summary>A release is announced once; a critical one on the first check after launch and again once a <see cref="CriticalReminder"/> has gone by.</summary>
	public static bool ShouldAnnounce(string version, bool critical, string? announced,
		(string Version, DateTimeOffset At)? criticalAlert, bool firstCheckSinceLaunch, DateTimeOffset now)
	{
		if (!critical)
			return announced != version;
		// A critical release is mentioned on every launch's first check, when no alert or another
		// version's alert is recorded, or after CriticalReminder.
		return firstCheckSinceLaunch || criticalAlert is not { } alert || alert.Version != version
			|| now - alert.At >= CriticalReminder;
	}
}

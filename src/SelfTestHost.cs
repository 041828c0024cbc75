using UnityEngine;

namespace Rodnarok;

/// The hook for the in-game self-test mod. While no runner is registered, Tick and Answer do
/// nothing beyond one null test.
internal static class SelfTestHost
{
	public interface IRunner
	{
		void Tick();
		string Answer(string typed);
	}

	[ForTest]
	public static void Register(IRunner runner) => _runner = runner;

	/// <summary>
	/// Does nothing while no runner is registered.
	/// </summary>
	public static void Tick() => _runner?.Tick();

	/// <summary>
	/// Gives null while no runner is registered, so callers must handle a null answer.
	/// </summary>
	public static string? Answer(string typed) => _runner?.Answer(typed);

	private static IRunner? _runner;
}

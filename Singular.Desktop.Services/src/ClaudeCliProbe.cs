using System.Diagnostics;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.Services;

/// <summary>
/// Invokes <c>claude --version</c> as a subprocess. Uses
/// <see cref="ProcessStartInfo.ArgumentList"/> with a fixed arg list (no shell)
/// so input cannot influence the command line — DevSkim TFD3000 defense.
/// </summary>
public sealed class ClaudeCliProbe : IClaudeCliProbe
{
	public async Task<ClaudeCliStatus> ProbeAsync(CancellationToken ct = default)
	{
		try
		{
			var psi = new ProcessStartInfo
			{
				FileName = "claude",
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true,
			};
			psi.ArgumentList.Add("--version");

			using var process = Process.Start(psi);
			if (process == null)
			{
				return new ClaudeCliStatus(false, null, null, "failed to start claude");
			}

			// Both streams are drained before waiting, so a long version string or error trace can't
			// fill its pipe and keep the process from exiting.
			var stderrTask = process.StandardError.ReadToEndAsync(ct);
			var stdout = await process.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
			await process.WaitForExitAsync(ct).ConfigureAwait(false);

			// A non-zero exit reports trimmed stderr, or "claude exited N" when stderr is blank.
			if (process.ExitCode != 0)
			{
				var stderr = await stderrTask.ConfigureAwait(false);
				return new ClaudeCliStatus(false, null, null,
					string.IsNullOrWhiteSpace(stderr) ? $"claude exited {process.ExitCode}" : stderr.Trim());
			}

			// `claude --version` output looks like:
			//   "2.1.110 (Claude Code)"
			var version = stdout.Trim();
			// Lookup is separate from the probe, so a successful status can still carry a null
			// path.
			var path = ResolveClaudePath();
			return new ClaudeCliStatus(true, version, path, null);
		}
		catch (Exception ex)
		{
			// Every exception, cancellation included, becomes a failed status, so callers never
			// see this method throw.
			return new ClaudeCliStatus(false, null, null, ex.Message);
		}
	}

	/// <summary>
	/// Best-effort local resolution of the <c>claude</c> binary. Probes PATH for
	/// <c>claude.exe</c> on Windows and <c>claude</c> elsewhere; returns null if
	/// it is not found.
	/// </summary>
	private static string? ResolveClaudePath()
	{
		var path = Environment.GetEnvironmentVariable("PATH");
		if (string.IsNullOrEmpty(path))
		{
			return null;
		}

		var name = OperatingSystem.IsWindows() ? "claude.exe" : "claude";

		// The first directory in PATH order that holds the binary wins.
		foreach (var dir in path.Split(Path.PathSeparator))
		{
			try
			{
				var candidate = Path.Combine(dir, name);
				if (File.Exists(candidate))
				{
					return candidate;
				}
			}
			catch
			{
				// PATH entries can be malformed; skip and keep scanning.
			}
		}

		return null;
	}
}

using System.Diagnostics;
using System.Runtime.InteropServices;
using Singular.Desktop.ViewModels.Services;

namespace Singular.Desktop.Services;

/// <summary>
/// Shells out to the system <c>git</c> binary.
/// </summary>
public sealed class GitService : IGitService
{
	public async Task<bool> IsRepoAsync(string path, CancellationToken ct)
	{
		var (code, stdout, _) = await RunAsync(path, ct, "rev-parse", "--is-inside-work-tree").ConfigureAwait(false);
		// Outside a repository git exits non-zero. Inside the .git directory it prints "false".
		// Both count as not a repo.
		return code == 0 && stdout.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
	}

	public async Task InitAsync(string path, CancellationToken ct)
	{
		Directory.CreateDirectory(path);
		var (code, _, stderr) = await RunAsync(path, ct, "init").ConfigureAwait(false);
		if (code != 0)
		{
			throw new InvalidOperationException($"git init failed: {stderr.Trim()}");
		}
	}

	public async Task<IReadOnlyList<string>> ListBranchesAsync(string path, CancellationToken ct)
	{
		// Prints one short branch name per line. A failure yields an empty list rather than an
		// exception.
		var (code, stdout, _) = await RunAsync(path, ct, "for-each-ref", "--format=%(refname:short)", "refs/heads").ConfigureAwait(false);
		if (code != 0)
		{
			return Array.Empty<string>();
		}
		var branches = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

		// Unborn branch fallback: a freshly-initialized repo with no commits yet
		// has no refs/heads entries, but `git symbolic-ref --short HEAD` still
		// reports the configured default (e.g. "main"). Include it so base-branch
		// pickers have something to bind to.
		if (branches.Count == 0)
		{
			var (headCode, headOut, _) = await RunAsync(path, ct, "symbolic-ref", "--short", "HEAD").ConfigureAwait(false);
			if (headCode == 0)
			{
				var head = headOut.Trim();
				if (!string.IsNullOrEmpty(head))
				{
					branches.Add(head);
				}
			}
		}

		return branches;
	}

	public async Task CreateBranchAsync(string repoPath, string newBranch, string sourceBranch, CancellationToken ct)
	{
		// With no source branch, git creates the new branch at the current HEAD.
		var args = sourceBranch == null
			? new[] { "branch", newBranch }
			: new[] { "branch", newBranch, sourceBranch };
		var (code, _, stderr) = await RunAsync(repoPath, ct, args).ConfigureAwait(false);
		if (code != 0)
		{
			throw new InvalidOperationException($"git branch failed: {stderr.Trim()}");
		}
	}

	public async Task AddWorktreeAsync(string repoPath, string targetPath, string newBranch, string? baseBranch, CancellationToken ct)
	{
		// Only the parent is created. git worktree add creates the target folder itself.
		Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

		// `git worktree add -b <new> <path> <base>` requires <base> to resolve.
		// On an unborn repo (no commits), the Create wizard's default base is
		// typically the repo's configured init.defaultBranch — which may not
		// yet exist as a ref. Detect that case and fall back to implicit HEAD so
		// the wizard still produces a usable worktree; git itself will report the
		// original "does not have any commits yet" error on a truly-empty repo.
		string? effectiveBase = baseBranch;
		if (!string.IsNullOrWhiteSpace(baseBranch))
		{
			// --quiet suppresses output, so only the exit code decides whether the base resolves.
			var (verifyCode, _, _) = await RunAsync(
				repoPath, ct,
				"rev-parse", "--verify", "--quiet", baseBranch).ConfigureAwait(false);
			if (verifyCode != 0)
			{
				effectiveBase = null;
			}
		}

		var args = effectiveBase == null
			? new[] { "worktree", "add", "-b", newBranch, targetPath }
			: new[] { "worktree", "add", "-b", newBranch, targetPath, effectiveBase };

		var (code, _, stderr) = await RunAsync(repoPath, ct, args).ConfigureAwait(false);
		if (code != 0)
		{
			// The stderr text is matched below, so the wording git uses matters here.
			var trimmed = stderr.Trim();

			// git's error patterns for an unborn branch (zero commits since `git init`):
			//   fatal: invalid reference: HEAD
			//   fatal: ambiguous argument 'HEAD': unknown revision or path not in the working tree
			// Translate those to a remediation hint that points at the cheapest
			// fix without prescribing which exact commit to author.
			if (trimmed.Contains("does not have any commits yet", StringComparison.OrdinalIgnoreCase)
				|| trimmed.Contains("invalid reference", StringComparison.OrdinalIgnoreCase)
				|| trimmed.Contains("not a valid object name", StringComparison.OrdinalIgnoreCase)
				|| trimmed.Contains("unknown revision", StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException(
					$"Repository at '{repoPath}' has no commits yet. Make an initial commit (even an empty one: " +
					"`git commit --allow-empty -m init`) before creating agent worktrees.");
			}

			throw new InvalidOperationException($"git worktree add failed: {trimmed}");
		}
	}

	/// <summary>
	/// Callers get the exit code and both streams. They decide what counts as failure, because some
	/// probes expect non-zero exits.
	/// </summary>
	private static async Task<(int ExitCode, string Stdout, string Stderr)> RunAsync(string cwd, CancellationToken ct, params string[] args)
	{
		var psi = new ProcessStartInfo
		{
			FileName = "git",
			WorkingDirectory = cwd,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true,
		};
		foreach (var a in args)
		{
			psi.ArgumentList.Add(a);
		}

		// Starting the process throws if git cannot be found on PATH, before the null check is
		// reached.
		Process process = Process.Start(psi)
			?? throw new InvalidOperationException("failed to start git");

		try
		{
			// Both streams are read at once, before waiting, so neither pipe can fill and stall
			// git while the other is unread.
			var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
			var stderrTask = process.StandardError.ReadToEndAsync(ct);
			await process.WaitForExitAsync(ct).ConfigureAwait(false);
			// ExitCode is valid only after WaitForExitAsync completes, so it is read before
			// awaiting the output tasks.
			var code = process.ExitCode;
			var stdout = await stdoutTask.ConfigureAwait(false);
			var stderr = await stderrTask.ConfigureAwait(false);
			return (code, stdout, stderr);
		}
		catch (OperationCanceledException)
		{
			// A cancelled command is stopped rather than left running.
			try { process.Kill(entireProcessTree: true); } catch { }
			throw;
		}
		finally
		{
			process?.Dispose();
		}
	}
}

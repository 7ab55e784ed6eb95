using System.Diagnostics;
using System.Globalization;
using TheCommunicator.Models;

namespace TheCommunicator.Services;

/// <summary>
/// Spawns lrzsz tools (sz/rz/sb/rb/sx/rx) as child processes with stdin/stdout redirected.
/// </summary>
public sealed class FileTransferService
{
    /// <summary>
    /// Guards _childProcess and _cancelCts so Cancel, which can run on another thread, sees both
    /// fields set or both cleared together.
    /// </summary>
    private readonly object _lock = new();
    private Process? _childProcess;
    private CancellationTokenSource? _cancelCts;

    /// <summary>
    /// Any protocol value outside the three handled here falls back to "sz", so the tool always
    /// sends with ZMODEM.
    /// </summary>
    public static string GetToolName(TransferDirection direction, TransferProtocol protocol)
    {
        return protocol switch
        {
            TransferProtocol.ZMODEM => direction == TransferDirection.Send ? "sz" : "rz",
            TransferProtocol.XMODEM => direction == TransferDirection.Send ? "sx" : "rx",
            TransferProtocol.YMODEM => direction == TransferDirection.Send ? "sb" : "rb",
            _ => "sz",
        };
    }

    /// <summary>
    /// Execute a file transfer using lrzsz. What the tool writes goes to sendToLink; what the
    /// link receives meanwhile is handed to the tool through TryWriteInput.
    /// Returns TransferResult with success/failure and any error output from stderr.
    /// </summary>
    public async Task<TransferResult> ExecuteAsync(
        TransferDirection direction,
        TransferProtocol protocol,
        string filePath,
        Action<byte[]> sendToLink,
        CancellationToken ct)
    {
        var tool = GetToolName(direction, protocol);
        var startInfo = new ProcessStartInfo
        {
            FileName = tool,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };

        if (direction == TransferDirection.Send)
        {
            // sz --verbose <file>
            startInfo.ArgumentList.Add("--verbose");
            // ArgumentList quotes each entry on its own, so a path containing spaces reaches the
            // tool as a single argument.
            startInfo.ArgumentList.Add(filePath);
        }
        else
        {
            // rz (protocol negotiates filename) or rx (single file)
            if (protocol == TransferProtocol.XMODEM)
            {
                // rx refuses absolute paths in lrzsz's restricted mode, so it runs in the file's
                // folder with the bare file name.
                startInfo.WorkingDirectory = Path.GetDirectoryName(filePath);
                startInfo.ArgumentList.Add(Path.GetFileName(filePath));
            }
            else
            {
                // For rz and rb the sender supplies the file name, so filePath must be a directory
                // here; it becomes the working directory, and a missing directory makes
                // Process.Start throw.
                startInfo.ArgumentList.Add("--verbose");
                // rb/rz receive into cwd — set working directory and let protocol push filename
                startInfo.WorkingDirectory = filePath;
            }
        }

        CancellationTokenSource? linkedCts = null;
        try
        {
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return new TransferResult
                {
                    Success = false,
                    ErrorMessage = $"Failed to start {tool}. Make sure lrzsz is installed and on PATH.",
                    Direction = direction,
                };
            }

            // Linking to the caller's token lets either the caller or Cancel stop the waits below.
            linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            lock (_lock)
            {
                _childProcess = process;
                _cancelCts = linkedCts;
            }

            var linkedToken = linkedCts.Token;

            // Read stderr asynchronously (don't block on stdout/stdin)
            string stderrOutput = "";
            // Stderr is drained in parallel so the child cannot block on a full stderr pipe while
            // WaitForExitAsync is waiting.
            var stderrTask = Task.Run(async () =>
            {
                stderrOutput = await process.StandardError.ReadToEndAsync(linkedToken);
            }, linkedToken);

            // Everything the tool writes goes out on the link until the tool exits.
            var stdoutTask = Task.Run(() =>
            {
                var buffer = new byte[4096];
                int read;
                while ((read = process.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                    sendToLink(buffer[..read]);
            });

            // If this is cancelled, control jumps straight to the catch; the finally below still
            // clears the fields set above and disposes the linked source.
            await process.WaitForExitAsync(linkedToken);
            await stderrTask;
            await stdoutTask.WaitAsync(linkedToken);

            long bytes = 0;
            // Only a send that succeeded reports a byte count, the whole file size. A receive
            // always reports 0.
            if (direction == TransferDirection.Send && process.ExitCode == 0 && File.Exists(filePath))
                bytes = new FileInfo(filePath).Length;

            return new TransferResult
            {
                Success = process.ExitCode == 0,
                ErrorMessage = process.ExitCode != 0
                    ? $"Transfer failed (exit code {process.ExitCode.ToString(CultureInfo.InvariantCulture)})"
                    : string.Empty,
                StderrOutput = stderrOutput,
                Direction = direction,
                BytesTransferred = bytes,
                ExitCode = process.ExitCode,
            };
        }
        catch (OperationCanceledException)
        {
            return new TransferResult
            {
                Success = false,
                ErrorMessage = "Transfer was cancelled.",
                Direction = direction,
            };
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Process.Start raises Win32Exception when the executable cannot be resolved, for
            // example when lrzsz is not on PATH.
            return new TransferResult
            {
                Success = false,
                ErrorMessage = $"Tool not found: {tool}. Install lrzsz and ensure it is on PATH.",
                Direction = direction,
            };
        }
        catch (Exception ex)
        {
            return new TransferResult
            {
                Success = false,
                ErrorMessage = ex.Message,
                Direction = direction,
            };
        }
        finally
        {
            lock (_lock)
            {
                _childProcess = null;
                _cancelCts = null;
                // The linked source is disposed under the lock, so Cancel never calls Cancel on a
                // source it has just read from a field that was disposed under it.
                linkedCts?.Dispose();
            }
        }
    }

    /// <summary>
    /// Hands bytes the link received to the running tool's stdin. Returns false when no transfer
    /// runs, so the bytes belong to the terminal.
    /// </summary>
    public bool TryWriteInput(byte[] data, int length)
    {
        Process? process;
        lock (_lock) process = _childProcess;
        if (process == null) return false;
        try
        {
            process.StandardInput.BaseStream.Write(data, 0, length);
            process.StandardInput.BaseStream.Flush();
        }
        catch (Exception) { /* the tool has exited */ }
        return true;
    }

    /// <summary>Cancel a running transfer by killing the child process.</summary>
    public void Cancel()
    {
        lock (_lock)
        {
            try { _cancelCts?.Cancel(); } catch { }
            // Killing is still attempted after the token is cancelled, because cancelling only
            // stops this side from waiting; the child process keeps running.
            if (_childProcess != null && !_childProcess.HasExited)
            {
                try { _childProcess.Kill(); } catch { }
            }
        }
    }
}

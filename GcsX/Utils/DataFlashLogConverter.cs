/*
 * Converts a DataFlash binary log to text on a thread-pool task. Convert writes each line that the
 * DFLogBuffer enumerates and counts empty lines as undecoded. It also reports progress, and it
 * throws InvalidDataException when no line decoded; the file-path overload answers that by
 * deleting its output.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using MissionPlanner.Utilities;

namespace GcsX.Utils;

/// <summary>
/// DataFlash 바이너리 로그를 텍스트 로그로 변환한다.
/// 반환값은 해독하지 못한(빈) 레코드 수.
/// </summary>
public static class DataFlashLogConverter
{
    public static async Task<int> ConvertBinToLogAsync(string binFilePath, string logFilePath, Action<double>? progressCallback = null)
    {
        try
        {
            return await Task.Run(() =>
            {
                using var buffer = new DFLogBuffer(binFilePath);
                // Any existing file is overwritten. The writer is disposed as the exception leaves
                // the lambda, so the file is already closed when the delete below runs.
                using var writer = new StreamWriter(logFilePath, false, Encoding.UTF8);
                return Convert(buffer, writer, progressCallback);
            }).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            // 레코드를 하나도 해독하지 못했으면 출력 파일을 남기지 않는다.
            try
            {
                File.Delete(logFilePath);
            }
            catch
            {
            }
            // Delete errors are swallowed so that this rethrow, with its original stack, is what
            // the caller sees.
            throw;
        }
    }

    public static async Task<int> ConvertBinToLogAsync(Stream streamIn, Stream streamOut, Action<double>? progressCallback = null)
    {
        return await Task.Run(() =>
        {
            using var buffer = new DFLogBuffer(streamIn);
            // leaveOpen true keeps streamOut open for the caller; disposing the writer only
            // flushes it.
            using var writer = new StreamWriter(streamOut, Encoding.UTF8, 4096, true);
            return Convert(buffer, writer, progressCallback);
        }).ConfigureAwait(false);
    }

    private static int Convert(DFLogBuffer logBuffer, TextWriter sw, Action<double>? progressCallback)
    {
        int total = logBuffer.Count;
        int processed = 0;
        int written = 0;
        int undecoded = 0;
        int lastPercent = -1;

        foreach (string line in logBuffer)
        {
            string text = line.TrimEnd('\r', '\n');
            if (text.Length == 0)
            {
                undecoded++;
            }
            else
            {
                sw.WriteLine(text);
                written++;
            }

            processed++;
            if (total > 0)
            {
                // 진행률은 1% 단위로 바뀔 때만 알린다.
                int percent = (int)((double)processed / total * 100);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    progressCallback?.Invoke((double)processed / total);
                }
            }
        }

        // A buffer that yields no lines at all returns 0 with an empty output instead of throwing.
        if (written == 0 && undecoded > 0)
            throw new InvalidDataException($"None of the {undecoded} records in this log could be decoded (damaged file, or an unsupported log format).");

        return undecoded;
    }
}

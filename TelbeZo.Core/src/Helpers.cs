/*
 * Converts enum-typed requests to one-line JSON messages on a stream and back, and formats byte
 * counts for display. Send writes the {"req","value"} lines that ParseJson reads; both report
 * failure through their return value, a logged null or a wrapped error, rather than throwing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelbeZo.Core;

public static class Helpers
{
    // Parses a { "req": "<req value>", "value": <value json> }
    // The value will only be set if the object has a containing value property
    public static (T, JToken)? ParseJson<T>(string json) where T : struct, Enum
    {
        JObject j;

        try { j = JObject.Parse(json); }
        catch (JsonReaderException)
        {
            Logger.LogErr("Got invalid request json: " + json); return null;
        }

        string? reqType = j["req"]?.Value<string>();
        if (reqType == null || !Enum.TryParse(reqType, true, out T req))
        {
            Logger.LogErr("Got invalid request type in json: " + json); return null;
        }

        return (req, j["value"]!);
    }

    // Send functions
    public static Task<OperationResult> Send<T, TReq>(StreamWriter writer, TReq req, T value)
        where TReq : Enum
    {
        // SerializeObject uses no indentation by default, so the whole message stays on one line
        // for a line-based reader.
        string post = "{\"req\":\"" + req.ToString() + "\",\"value\":" +
            JsonConvert.SerializeObject(value) + "}";

        return Send(writer, post);
    }

    public static Task<OperationResult> Send<TReq>(StreamWriter writer, TReq req)
        where TReq : Enum
    {
        string post = "{\"req\":\"" + req.ToString() + "\"}";

        return Send(writer, post);
    }

    private static async Task<OperationResult> Send(StreamWriter writer, string post)
    {
        try
        {
            await writer.WriteLineAsync(post).ConfigureAwait(false);
            // Flushing after each line pushes the message out at once instead of leaving it in the
            // writer's buffer.
            await writer.FlushAsync().ConfigureAwait(false);

            return OperationResult.SuccessResult;
        }
        catch (Exception e) { return new ExceptionOperationError(e); }
    }

    public static string ToReadableSize(long bytes)
    {
        long absBytes = bytes < 0 ? -bytes : bytes;

        if (absBytes < 1024)
            return bytes + " " + Localized.FileSize.B;

        int shift;
        string sizeStr;
        // Each threshold is 1024 times the previous one; from 2^40 up the bound needs a long
        // literal, since an int shift by 32 or more wraps around.
        if (absBytes < 1 << 20)
        {
            sizeStr = Localized.FileSize.KB.ToString();
            shift = 0;
        }
        else if (absBytes < 1 << 30)
        {
            sizeStr = Localized.FileSize.MB.ToString();
            shift = 10;
        }
        else if (absBytes < 1L << 40)
        {
            sizeStr = Localized.FileSize.GB.ToString();
            shift = 20;
        }
        else if (absBytes < 1L << 50)
        {
            sizeStr = Localized.FileSize.TB.ToString();
            shift = 30;
        }
        else if (absBytes < 1L << 60)
        {
            sizeStr = "PB";
            shift = 40;
        }
        else
        {
            sizeStr = "EB";
            shift = 50;
        }

        // The shift removes all but the last 1024 step, which the float division takes so one
        // decimal survives: 1536 gives 1536/1024 = 1.5 KB, and 3,670,016 gives 3584/1024 = 3.5 MB.
        return ((bytes >> shift) / 1024f).ToString("0.# ") + sizeStr;
    }
}

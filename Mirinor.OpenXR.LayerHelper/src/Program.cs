/*
 * Decodes a base64 UTF-8 JSON list of registry changes from the command line and applies them as
 * one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mirinor.OpenXR;

namespace Mirinor.OpenXR.LayerHelper;

internal class Program
{
    private static int Main(string[] args)
    {
        try
        {
            // Exit code 2 rejects input; payloads over 32768 characters are refused before
            // decoding.
            if (args.Length != 2 || args[0] != "--vector-flags" || args[1].Length > 32 * 1024)
                return 2;
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
            var changes = Json.Read<List<RegistryChange>>(json);
            if (changes.Any(c => c.Before.Hive != "Machine")) return 2;
            OpenXrRegistry.SetVectorBatch(changes);
            return 0;
        }
        catch
        {
            // Bad base64, bad JSON or any exception from applying the batch gives exit code 1.
            return 1;
        }
    }
}

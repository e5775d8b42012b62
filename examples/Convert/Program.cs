/*
 * Looks up a converter class by name in the converters' assembly, runs it on one tree file with an
 * optional sync file, and prints the source and target versions. It exits with 2 for too few
 * arguments or an unknown name, and with 0 on success.
 */
using System;
using FTM.Data.NextDB.Converters;

// Usage: dotnet run --project examples/Convert -- <ConverterClassName> <treeFile> [syncFile]
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Convert <ConverterClassName> <treeFile> [syncFile]");
    return 2;
}

var type = typeof(SQLiteSourceFileConverter).Assembly.GetType("FTM.Data.DB.SQLite." + args[0]);
if (type == null || !typeof(SQLiteSourceFileConverter).IsAssignableFrom(type))
{
    Console.Error.WriteLine($"no converter named {args[0]}");
    return 2;
}

var converter = (SQLiteSourceFileConverter)Activator.CreateInstance(type);
converter.SyncFilename = args.Length > 2 ? args[2] : null;
converter.IsLastConverter = true;
converter.Convert(args[1]);
Console.WriteLine($"{args[1]}: {converter.Source.FileVersion} -> {converter.Target.FileVersion}");
return 0;

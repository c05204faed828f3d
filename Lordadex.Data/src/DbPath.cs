/*
 * Turns an optional override into the database file path, falling back to a per-user default, and
 * makes sure the folder holding the file exists.
 */
using System;
using System.IO;
using Lordadex.SharedResources;

namespace Lordadex.Data;

public static class DbPath
{
    private const string DatabaseName = "production.db";

    public static string Resolve(string? overridePath)
    {
        if (string.IsNullOrWhiteSpace(overridePath))
            return GetDefault();

        var path = overridePath.Trim();

        var dir = Path.GetDirectoryName(path);
        // A bare file name such as "app.db" yields an empty directory, so nothing is created and
        // the path stays relative.
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        return path;

    }

    public static string GetDefault()
    {
        var dbPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Resource1.Companyname,
        Resource1.Appname,
        Resource1.DBfolder,
        DatabaseName);


        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

        return dbPath;
    }


}

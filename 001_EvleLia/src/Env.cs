/*
 * Reads environment variables and treats an empty value as unset; Flag accepts only "1", and Int
 * falls back when the value is missing or is not an integer.
 */
using System;

internal static class Env
{
    public static string Get(string name)
    {
        string value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public static bool Flag(string name) { return Get(name) == "1"; }

    public static int Int(string name, int fallback)
    {
        int n;
        return int.TryParse(Get(name), out n) ? n : fallback;
    }
}

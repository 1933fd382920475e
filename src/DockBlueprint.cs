/*
 * Reads a dock blueprint text file into header values, snap points and placed pieces. Load walks
 * the lines once. A '#Key:value' line either fills a header field or opens the SnapPoints or
 * Pieces section, and the plain lines after it are parsed into that section until the next '#'
 * line. Numbers are read with the invariant culture, so "1.5" parses the same under any locale,
 * and any number that fails to parse becomes zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SafeHarbor;

// One dock blueprint, read from a #Key:value text file.
public class DockBlueprint
{
    public string Name = "safeDock";
    public string Creator = "";
    public string Description = "";
    public string Category = "InfinityHammer";
    public Vector3 Coordinates;
    public Vector3 EulerRotation;
    public readonly List<Vector3> SnapPoints = new List<Vector3>();
    public readonly List<BlueprintPiece> Pieces = new List<BlueprintPiece>();

    /// <summary>
    /// Returns null when the path is empty or missing, when the file cannot be read, or when no
    /// valid piece line was found. Header and snap data alone are not enough.
    /// </summary>
    public static DockBlueprint Load(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch { return null; }

        var bp = new DockBlueprint();
        var ci = CultureInfo.InvariantCulture;
        bool inSnap = false, inPieces = false;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i]?.Trim();
            if (string.IsNullOrEmpty(line)) continue;
            if (line[0] == '#')
            {
                // Every header line closes the open section, even one whose key is unknown and
                // otherwise ignored.
                inSnap = false; inPieces = false;
                string body = line.Substring(1);
                int colon = body.IndexOf(':');
                // Only the first colon splits, so a value may itself contain colons. A header
                // without a colon gets an empty value.
                string key = colon >= 0 ? body.Substring(0, colon) : body;
                string val = colon >= 0 ? body.Substring(colon + 1) : "";
                switch (key)
                {
                    case "Name": bp.Name = val; break;
                    case "Creator": bp.Creator = val; break;
                    case "Description": bp.Description = val; break;
                    case "Category": bp.Category = val; break;
                    case "Coordinates": bp.Coordinates = ParseVec(val, ci); break;
                    case "Rotation": bp.EulerRotation = ParseVec(val, ci); break;
                    case "SnapPoints": inSnap = true; break;
                    case "Pieces": inPieces = true; break;
                }
            }
            else if (inSnap)
            {
                bp.SnapPoints.Add(ParseVec(line, ci));
            }
            else if (inPieces)
            {
                var f = line.Split(';');
                // Lines with fewer than 13 semicolon fields are skipped, and fields 1 and 9 are
                // never read. For example "wall;x;1;2;3;0;0;0;1;y;2;2;2" gives position (1,2,3),
                // identity rotation in x,y,z,w order, and scale (2,2,2).
                if (f.Length < 13) continue;
                var p = new BlueprintPiece
                {
                    Name = f[0],
                    Position = new Vector3(ParseF(f[2], ci), ParseF(f[3], ci), ParseF(f[4], ci)),
                    Rotation = new Quaternion(ParseF(f[5], ci), ParseF(f[6], ci), ParseF(f[7], ci), ParseF(f[8], ci)),
                    Scale = new Vector3(ParseF(f[10], ci), ParseF(f[11], ci), ParseF(f[12], ci))
                };
                bp.Pieces.Add(p);
            }
        }
        return bp.Pieces.Count > 0 ? bp : null;
    }

    private static Vector3 ParseVec(string text, CultureInfo ci)
    {
        if (string.IsNullOrEmpty(text)) return Vector3.zero;
        var p = text.Split(',');
        // Text with fewer than three comma parts yields Vector3.zero, and parts after the third
        // are ignored, so "1,2" reads as (0,0,0).
        return p.Length >= 3
            ? new Vector3(ParseF(p[0], ci), ParseF(p[1], ci), ParseF(p[2], ci))
            : Vector3.zero;
    }

    private static float ParseF(string text, CultureInfo ci)
    {
        return float.TryParse(text, NumberStyles.Float, ci, out var v) ? v : 0f;
    }
}

/// <summary>
/// One placed piece from a Pieces line: its name and its position, rotation and scale.
/// </summary>
public class BlueprintPiece
{
    public string Name;
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.identity;
    public Vector3 Scale = Vector3.one;
}

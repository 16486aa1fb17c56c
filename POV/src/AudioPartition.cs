namespace POV;

/// <summary>One process from a snapshot, for process tree classification.</summary>
public sealed record ProcInfo(int Pid, int Parent, string Exe, DateTime Started);

/// <summary>
/// Splits the playing processes between the preset rows on their process tree instead of
/// claiming them all for every row.
/// </summary>
public static class AudioPartition
{
    /// <summary>row id -> process roots: music for everything the music apps play, voice for
    /// voice chat, app rows for their target executable, game for the captured process's tree,
    /// Other for the remaining playing processes. A process root keeps the row it first matched.</summary>
    public static Dictionary<string, List<int>> Split(IReadOnlyList<ProcInfo> processes,
        IReadOnlySet<int> playing, IReadOnlyList<AudioRow> rows, int? gamePid,
        IReadOnlySet<int>? excludedPids = null)
    {
        // A pid listed twice keeps its first entry, since ToDictionary alone would throw on the
        // duplicate.
        var byPid = processes.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First());
        // Every row starts with an empty list, so lookups by row id below never miss.
        var result = rows.ToDictionary(r => r.Id, _ => new List<int>());
        var claimed = new HashSet<int>();

        // The root is the topmost ancestor running the same executable, each one started
        // no later than its child.
        int RootOf(ProcInfo p)
        {
            var cur = p;
            for (int i = 0; i < 64; i++)
            {
                // A parent started after its child cannot be its real parent, so the walk stops
                // there. The 64-step limit bounds any loop in parent links.
                if (!byPid.TryGetValue(cur.Parent, out var up) || up.Started > cur.Started
                    || !up.Exe.Equals(cur.Exe, StringComparison.OrdinalIgnoreCase)) break;
                cur = up;
            }
            return cur.Pid;
        }

        bool InTree(int pid, int root)
        {
            for (int i = 0; i < 64 && byPid.TryGetValue(pid, out var p); i++)
            {
                if (p.Pid == root) return true;
                if (!byPid.TryGetValue(p.Parent, out var up) || up.Started > p.Started) return false;
                pid = up.Pid;
            }
            return false;
        }

        void Match(string rowId, Func<ProcInfo, bool> match)
        {
            // Matching runs over every process, not only playing ones. Distinct adds a shared root
            // once, and claimed lets earlier rows win.
            foreach (int root in processes.Where(match).Select(RootOf).Distinct())
                if (claimed.Add(root)) result[rowId].Add(root);
        }

        // Voice, music and app rows claim in row order, before game and Other.
        foreach (var r in rows)
            switch (r.Kind)
            {
                case "voice": Match(r.Id, p => AudioTracks.VoiceApps.Contains(p.Exe)); break;
                case "music": Match(r.Id, p => AudioTracks.MusicApps.Contains(p.Exe)); break;
                case "app": Match(r.Id, p => p.Exe.Equals(r.Target, StringComparison.OrdinalIgnoreCase)); break;
            }

        // The captured process goes to the game row unless it already lies under a claimed root.
        if (gamePid is int game && byPid.ContainsKey(game))
        {
            bool UnderGame(int c) => InTree(game, c);
            // Game is skipped when a claimed root is the captured process itself or one of its
            // ancestors.
            if (rows.FirstOrDefault(r => r.Kind == "game") is { } gr && !claimed.Any(UnderGame))
            { claimed.Add(game); result[gr.Id].Add(game); }
        }

        if (rows.FirstOrDefault(r => r.Kind == "other") is { } other)
            foreach (int pid in playing)
            {
                if (!byPid.TryGetValue(pid, out var p) || AudioTracks.MixerApps.Contains(p.Exe)) continue;
                if (excludedPids?.Contains(pid) == true) continue;
                bool Under(int c) => InTree(pid, c);
                bool Above(int c) => InTree(c, pid);
                // A playing process inside a claimed tree, or with a claimed root beneath it,
                // stays out of Other.
                if (claimed.Any(Under) || claimed.Any(Above)) continue;
                int root = RootOf(p);
                if (!claimed.Contains(root) && !result[other.Id].Contains(root))
                    result[other.Id].Add(root);
            }

        return result;
    }
}

/*
 * A replay ring takes byte buffers through Feed and reports chunk, byte, RAM and run counts. Take
 * and TakeRuns return snapshots for a chunk count, and a ReplayDiskFile can be attached and
 * detached. StartCapture takes a Stream and returns a DateTime, and CaptureFailed passes an
 * Exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace POV
{
    public interface IReplayRing
    {
        int ChunkCount { get; }
        long Bytes { get; }
        long RamBytes { get; }
        int Runs { get; }
        long MaxRamBytes { get; set; }
        ReplayDiskFile Disk { get; }
        void AttachDisk(ReplayDiskFile disk);
        int DetachDisk();
        void DiscardAll();
        DateTime? LastChunkStarted { get; }
        void Reset(int keepChunks, bool keepPrevious = false);
        void Feed(byte[] buffer, int count);
        RingSnapshot Take(int chunkCount);
        List<RingSnapshot> TakeRuns(int chunkCount);
        DateTime StartCapture(Stream destination);
        void StopCapture();
        event Action<Exception> CaptureFailed;
    }
}

/*
 * Keeps the durations of the last 2400 frames in a ring buffer. When Unity's frame timing query is
 * available and asked for, it also keeps each frame's CPU main thread, render thread and GPU
 * times. Record adds one frame per call. Summarize walks back from the newest frame over a window
 * of seconds to set frames per second, the average frame time and the average of the slowest
 * hundredth. Bottleneck averages the per-thread timings over the same frames to name what limits
 * the frame rate.
 */
using UnityEngine;

namespace PerformantWorld
{
    internal sealed class FrameHistory
    {
        // About 40 seconds at 60 frames per second.
        private const int Capacity = 2400;

        private const float MillisecondsPerSecond = 1000f;

        // The slowest hundredth of the frames.
        private const int FramesPerWorstFrame = 100;

        // Below this margin the split is reported as balanced rather than flipping between the two parts
        // with every small difference.
        private const float BottleneckMargin = 1.1f;

        // For slots the frame timing query didn't deliver, and every slot when the build doesn't have it.
        private const float NoTiming = -1f;

        /// <summary>
        /// Frame durations in seconds, indexed by slot; nextSlot is where the next frame goes and
        /// recordedFrames is how many slots hold data.
        /// </summary>
        private readonly float[] frameSeconds = new float[Capacity];

        // Per frame Unity's own timing query when the build has it, NoTiming when it didn't deliver one.
        private readonly float[] gameLogicMilliseconds = new float[Capacity];
        private readonly float[] drawPreparationMilliseconds = new float[Capacity];
        private readonly float[] graphicsCardMilliseconds = new float[Capacity];

        /// <summary>
        /// Reused on each Summarize and sorted ascending, so the slowest frames sit at the end.
        /// </summary>
        private readonly System.Collections.Generic.List<float> windowFrames =
            new System.Collections.Generic.List<float>(Capacity);

        /// <summary>
        /// One-element buffer passed to GetLatestTimings, so capturing allocates nothing per frame.
        /// </summary>
        private readonly FrameTiming[] latestTiming = new FrameTiming[1];

        private int nextSlot;
        private int recordedFrames;
        private int framesInWindow;
        private bool checkedTimingSupport;
        private bool timingSupported;

        internal float FramesPerSecond { get; private set; }

        internal float AverageMilliseconds { get; private set; }

        internal float WorstMilliseconds { get; private set; }

        internal void Clear()
        {
            nextSlot = 0;
            recordedFrames = 0;
            framesInWindow = 0;
            FramesPerSecond = 0f;
            AverageMilliseconds = 0f;
            WorstMilliseconds = 0f;
        }

        internal void Record(float seconds, bool captureTiming)
        {
            frameSeconds[nextSlot] = seconds;
            RecordTiming(nextSlot, captureTiming);
            // Wraps to 0 after slot 2399, overwriting the oldest frame.
            nextSlot = (nextSlot + 1) % Capacity;
            if (recordedFrames < Capacity)
            {
                recordedFrames++;
            }
        }

        private void RecordTiming(int slot, bool captureTiming)
        {
            // Reset first, so a reused slot never keeps timings from the frame it overwrote.
            gameLogicMilliseconds[slot] = NoTiming;
            drawPreparationMilliseconds[slot] = NoTiming;
            graphicsCardMilliseconds[slot] = NoTiming;
            if (!captureTiming || !TimingSupported())
            {
                return;
            }
            // The calls can throw where frame timings aren't supported.
            try
            {
                FrameTimingManager.CaptureFrameTimings();
                // Fewer timings than asked for means none arrived this frame; the slot stays
                // NoTiming.
                if (FrameTimingManager.GetLatestTimings((uint)latestTiming.Length, latestTiming) < latestTiming.Length)
                {
                    return;
                }
                FrameTiming timing = latestTiming[0];
                // The main thread's time minus what it spent waiting to present.
                double ownWork = timing.cpuMainThreadFrameTime - timing.cpuMainThreadPresentWaitTime;
                gameLogicMilliseconds[slot] = (float)System.Math.Max(0d, ownWork);
                // The render thread's time for the frame.
                drawPreparationMilliseconds[slot] = (float)System.Math.Max(0d, timing.cpuRenderThreadFrameTime);
                graphicsCardMilliseconds[slot] = (float)timing.gpuFrameTime;
            }
            catch (System.Exception)
            {
                // checkedTimingSupport stays set, so after one failure no further capture is
                // tried.
                timingSupported = false;
            }
        }

        // Checked once rather than every frame.
        private bool TimingSupported()
        {
            if (checkedTimingSupport)
            {
                return timingSupported;
            }
            checkedTimingSupport = true;
            try
            {
                timingSupported = FrameTimingManager.IsFeatureEnabled();
            }
            catch (System.Exception)
            {
                timingSupported = false;
            }
            return timingSupported;
        }

        internal void Summarize(float windowSeconds)
        {
            windowFrames.Clear();
            float total = 0f;
            // The frame that carries the total past windowSeconds is still included. Example: a 1
            // s window of 16.7 ms frames takes 60 frames.
            for (int framesAgo = 0; framesAgo < recordedFrames && total < windowSeconds; framesAgo++)
            {
                float frame = frameSeconds[SlotFramesAgo(framesAgo)];
                windowFrames.Add(frame);
                total += frame;
            }
            framesInWindow = windowFrames.Count;
            if (framesInWindow == 0 || total <= 0f)
            {
                // With nothing recorded the previous figures are kept.
                return;
            }
            windowFrames.Sort();
            // Example: 60 frames in 1.0 s give 60 frames per second and an average of about 16.7
            // ms.
            FramesPerSecond = framesInWindow / total;
            AverageMilliseconds = total / framesInWindow * MillisecondsPerSecond;

            // Example: 60 frames give the single slowest frame, and 2400 frames give the average
            // of the 24 slowest.
            int slowestCount = Mathf.Max(1, framesInWindow / FramesPerWorstFrame);
            WorstMilliseconds = AverageOfSlowest(slowestCount) * MillisecondsPerSecond;
        }

        internal string Bottleneck()
        {
            if (!timingSupported)
            {
                return "CPU/GPU split: not available in this game build";
            }
            float gameLogic = 0f;
            float drawPreparation = 0f;
            float graphicsCard = 0f;
            int timedFrames = 0;
            // Uses the same newest framesInWindow slots as Summarize, in slot order rather than
            // sorted.
            for (int i = 0; i < framesInWindow; i++)
            {
                int slot = SlotFramesAgo(i);
                if (gameLogicMilliseconds[slot] == NoTiming || graphicsCardMilliseconds[slot] <= 0f)
                {
                    continue; // GPU time of zero means its frame wasn't delivered.
                }
                gameLogic += gameLogicMilliseconds[slot];
                drawPreparation += drawPreparationMilliseconds[slot];
                graphicsCard += graphicsCardMilliseconds[slot];
                timedFrames++;
            }

            if (timedFrames == 0)
            {
                return "CPU/GPU split: waiting for data";
            }
            gameLogic /= timedFrames;
            drawPreparation /= timedFrames;
            graphicsCard /= timedFrames;
            return $"CPU {gameLogic:0.0} ms   draws {drawPreparation:0.0} ms   GPU {graphicsCard:0.0} ms   limit: " +
                LimitingPart(gameLogic, drawPreparation, graphicsCard);
        }

        private static string LimitingPart(float gameLogic, float drawPreparation, float graphicsCard)
        {
            // The larger CPU time stands for the CPU side. Example: GPU 12 ms against CPU 10 ms
            // exceeds 11 ms, so the graphics card limits; a GPU time of 10.5 ms is within the
            // margin both ways and counts as balanced.
            float cpu = Mathf.Max(gameLogic, drawPreparation);
            if (graphicsCard > cpu * BottleneckMargin)
            {
                return "graphics card";
            }
            if (cpu > graphicsCard * BottleneckMargin)
            {
                return gameLogic >= drawPreparation ? "CPU (game logic)" : "CPU (preparing draws)";
            }
            return "balanced";
        }

        private float AverageOfSlowest(int count)
        {
            float total = 0f;
            for (int i = windowFrames.Count - count; i < windowFrames.Count; i++)
            {
                total += windowFrames[i];
            }
            return total / count;
        }

        private int SlotFramesAgo(int framesAgo)
        {
            // Adding Capacity keeps the value non-negative. Example: with nextSlot 0, zero frames
            // ago is slot 2399, the newest written.
            return (nextSlot - 1 - framesAgo + Capacity) % Capacity;
        }
    }
}

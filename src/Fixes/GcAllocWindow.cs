/*
 * One hidden GameObject, kept across scene loads, hosts a coroutine that samples per-frame GC
 * allocation for the given seconds. At the end it writes the average and the worst frame to the
 * log and to the console.
 */
using System;
using System.Collections;
using Unity.Profiling;
using UnityEngine;

namespace OblaLin.Fixes
{
	// measures what garbage the game builds per frame over a window, so an A/B of the equipment modifier fix
	// reads out live with fires_fix gc [seconds]
	internal sealed class GcAllocWindow : MonoBehaviour
	{
		private const string Tag = "[OblaLin] ";
		private static GcAllocWindow s_runner;
		private bool _running;

		internal static string Start(float seconds)
		{
			if (s_runner == null)
			{
				var go = new GameObject("OblaLin_GcAllocWindow");
				DontDestroyOnLoad(go);
				s_runner = go.AddComponent<GcAllocWindow>();
			}
			// Only one window runs at a time; Run clears the flag when it finishes.
			if (s_runner._running) return "a gc window is already running";
			s_runner.StartCoroutine(s_runner.Run(seconds));
			return "gc window started (" + seconds.ToString("0") + " s); result on the next [OblaLin] gc line";
		}

		private IEnumerator Run(float seconds)
		{
			_running = true;
			ProfilerRecorder rec = default(ProfilerRecorder);
			bool valid = false;
			// If the recorder can't be started, rec stays default and is not Valid, so the coarse
			// fallback is used.
			try { rec = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1, ProfilerRecorderOptions.Default); } catch { }
			valid = rec.Valid;
			long sum = 0, worst = 0;
			long mono = GC.GetTotalMemory(false);
			int frames = 0, skipped = 0;
			float end = Time.realtimeSinceStartup + seconds;
			while (Time.realtimeSinceStartup < end)
			{
				long alloc;
				if (valid)
				{
					alloc = rec.LastValue;
				}
				else
				{
					long now = GC.GetTotalMemory(false);
					// Growth of the managed heap since the last sample; the first sample counts
					// from before the loop.
					alloc = now - mono;
					mono = now;
					if (alloc < 0) { skipped++; yield return null; continue; } // the frame carried a collection
				}
				sum += alloc;
				if (alloc > worst) worst = alloc;
				frames++;
				yield return null;
			}
			if (valid) rec.Dispose();
			// The equipmod state is read when the window ends, not when it starts.
			string cfg = "equipmod " + (PerfAbCommand.On("equipmod", Plugin.EquipModifierNoBox) ? "on" : "off");
			// Average in KB per measured frame: 2,048,000 bytes over 1000 frames gives 2.00.
			string msg = frames == 0
				? "gc: no frames measured"
				: "gc (" + (valid ? "Unity GC Allocated In Frame" : "GC.GetTotalMemory growth, coarse") + "): " + (sum / 1024.0 / frames).ToString("0.00") + " KB/frame average, worst frame " + (worst / 1024.0).ToString("0.0") + " KB, " + frames + " frames in " + seconds.ToString("0") + " s" + (skipped > 0 ? " (" + skipped + " collection frames left out)" : "") + "; " + cfg;
			Plugin.Log.LogDebug(Tag + msg);
			try { Console.instance?.AddString(Tag + msg); } catch { }
			_running = false;
		}
	}
}

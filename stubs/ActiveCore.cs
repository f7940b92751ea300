// Stand-in for the outside behaviour-tree library (namespace Active.Core), which no package
// registry serves: a small working replacement written from the mod's call sites in
// src/CPUBehavior.cs and src/Player.cs, not the library's own code.
//   a && b  sequence: b runs only when a is done, else the result is a
//   a || b  fallback: b runs only when a failed, else the result is a
//   !a      swaps done and fail, keeps cont
// done()/cont()/fail() take an optional `log && "text"`; while status.logging is off, `log` is
// false and && never evaluates (so never builds) the text.
#pragma warning disable CS8981 // lower-case type name `status` is what the call sites use
namespace Active.Core
{
    /// <summary>Base of a behaviour; the owner calls Step once per tick.</summary>
    public abstract class Task
    {
        public abstract status Step();
    }

    /// <summary>Clock of the simulation in seconds, set by the mod.</summary>
    public static class SimTime
    {
        public static float time;
    }

    /// <summary>Log message argument: false (no text) while logging is off.</summary>
    public readonly struct LogString
    {
        public readonly string text;   // null = off
        LogString(string text) { this.text = text; }
        internal static readonly LogString On = new LogString("");
        public static implicit operator LogString(string text) => new LogString(text ?? "");
        public static bool operator true(LogString l) => l.text != null;
        public static bool operator false(LogString l) => l.text == null;
        // Reached through && only when the left side is on: the message is the right side.
        public static LogString operator &(LogString a, LogString b) => a.text == null ? a : b;
    }

    /// <summary>Result of a step: done, cont (still running) or fail.</summary>
    public readonly struct status
    {
        const sbyte Done = 1, Cont = 0, Fail = -1;
        readonly sbyte s;
        public readonly string message;   // log text, null when none or logging off
        status(sbyte s, string message) { this.s = s; this.message = message; }

        /// <summary>Turns `log` on, so `log && "text"` passes the text.</summary>
        public static bool logging;
        public static LogString log => logging ? LogString.On : default;

        public static status done(LogString log = default) => new status(Done, log.text);
        public static status cont(LogString log = default) => new status(Cont, log.text);
        public static status fail(LogString log = default) => new status(Fail, log.text);

        // x && y is false(x) ? x : x & y, so false means "not done" (stop the sequence);
        // x || y is true(x) ? x : x | y, so true means "not failed" (stop the fallback).
        public static bool operator false(status a) => a.s != Done;
        public static bool operator true(status a) => a.s != Fail;
        public static status operator &(status a, status b) => a.s == Done ? b : a;
        public static status operator |(status a, status b) => a.s == Fail ? b : a;
        public static status operator !(status a) => new status((sbyte)-a.s, a.message);

        public override string ToString() =>
            (s == Done ? "done" : s == Cont ? "cont" : "fail") + (message is null ? "" : "(" + message + ")");
    }
}

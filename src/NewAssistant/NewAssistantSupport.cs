/*
 * Declares two internal seams: a versioned report of events found while sampling video frames, and
 * a hotkey backend that registers and unregisters keys for a window handle and exposes its last
 * error text.
 */
namespace NewAssistant;

using System;
using System.Collections.Generic;

internal interface IObservationReport
{
    int SchemaVersion { get; }
    string Layout { get; }
    int SampleIntervalMs { get; }
    int FramesExamined { get; }
    IReadOnlyList<VideoObservationEvent> Events { get; }
}

internal interface IHotkeyBackend
{
    bool Register(nint window, int id, FightHotkeySettings key);
    void Unregister(nint window, int id);
    string Error { get; }
}

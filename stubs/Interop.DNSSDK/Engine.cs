/*
 * Stand-in for the dictation engine's interop assembly Interop.DNSSDK, which these machines lack.
 * It holds the types DNSSPServer uses. Every engine and mic-button object shares one engine,
 * StandInEngine, as the objects of the real engine share its process. The engine keeps the speaker
 * and dictation source (first read from the environment variables STANDIN_ENGINE_SPEAKER and
 * STANDIN_ENGINE_DICTATION_SOURCE), its options, an audio source and the mic state, and raises its
 * events on the calling thread. Enabling the audio source turns the mic on, disabling it turns the
 * mic off, and pushed data that is flagged as the end raises end-of-data. Log messages are appended
 * to dictation-engine.log in the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Interop.DNSSDK
{
    public enum DgnMicStateConstants
    {
        DgnMicStateDisabled,
        DgnMicStateOff,
        DgnMicStateOn,
        DgnMicStateSleeping,
        DgnMicStateResumePending,
        DgnMicStateResumeRequested,
    }

    public enum DgnDictationSourceConstants
    {
        DgnDictationSource_None,
        DgnDictationSourceLoginDetailWin,
    }

    public enum DgnEngineOptionConstants
    {
        DgnEngineOption_ClientPort,
    }

    public delegate void DgnEngineEvents_SpeakerChangedEventHandler();
    public delegate void DgnEngineEvents_AudioSourceEndOfDataEventHandler();
    public delegate void DgnMicBtnEvents_MicStateChangedEventHandler(ref short MicState);

    public interface IDgnEngine
    {
        string Speaker { get; }
        DgnDictationSourceConstants DictationSource { get; }
        void set_Option(DgnEngineOptionConstants option, object value);
        void AudioSourceEnable(int channels, int samplesPerSecond, int bitsPerSample);
        void AudioSourcePushDataEx(byte[] data, bool endOfData);
        void AudioSourceDisable();
        void LogMsgFromCsharp(long fileTime, long performanceCount, uint processId, uint threadId, string message);
    }

    public interface DgnEngineControl : IDgnEngine
    {
        event DgnEngineEvents_SpeakerChangedEventHandler SpeakerChanged;
        event DgnEngineEvents_AudioSourceEndOfDataEventHandler AudioSourceEndOfData;
    }

    public interface IDgnMicBtn
    {
        DgnMicStateConstants MicState { get; set; }
    }

    public interface DgnMicBtn : IDgnMicBtn
    {
        event DgnMicBtnEvents_MicStateChangedEventHandler MicStateChanged;
    }

    public static class StandInEngine
    {
        static string speaker = Environment.GetEnvironmentVariable("STANDIN_ENGINE_SPEAKER") ?? string.Empty;
        static DgnMicStateConstants micState = DgnMicStateConstants.DgnMicStateOff;

        public static DgnDictationSourceConstants DictationSource = (DgnDictationSourceConstants)Enum.Parse(
            typeof(DgnDictationSourceConstants),
            Environment.GetEnvironmentVariable("STANDIN_ENGINE_DICTATION_SOURCE") ?? "DgnDictationSource_None");
        public static readonly Dictionary<DgnEngineOptionConstants, object> Options = new Dictionary<DgnEngineOptionConstants, object>();
        public static bool IsAudioSourceEnabled;
        public static int SamplesPerSecond;
        public static long BytesPushed;

        public static event DgnEngineEvents_SpeakerChangedEventHandler SpeakerChanged;
        public static event DgnEngineEvents_AudioSourceEndOfDataEventHandler AudioSourceEndOfData;
        public static event DgnMicBtnEvents_MicStateChangedEventHandler MicStateChanged;

        public static string Speaker
        {
            get { return speaker; }
            set
            {
                speaker = value;
                SpeakerChanged?.Invoke();
            }
        }

        public static DgnMicStateConstants MicState
        {
            get { return micState; }
            set
            {
                if (micState == value)
                    return;
                micState = value;
                short state = (short)value;
                MicStateChanged?.Invoke(ref state);
            }
        }

        public static void AudioSourceEnable(int channels, int samplesPerSecond, int bitsPerSample)
        {
            if (IsAudioSourceEnabled)
                throw new InvalidOperationException("The audio source is already enabled");
            if (channels != 1 || bitsPerSample != 16 || (samplesPerSecond != 11025 && samplesPerSecond != 22050))
                throw new ArgumentException("Unsupported audio format");
            SamplesPerSecond = samplesPerSecond;
            IsAudioSourceEnabled = true;
            MicState = DgnMicStateConstants.DgnMicStateOn;
        }

        public static void AudioSourcePushDataEx(byte[] data, bool endOfData)
        {
            if (!IsAudioSourceEnabled)
                throw new InvalidOperationException("The audio source is not enabled");
            BytesPushed += data.Length;
            if (endOfData)
                AudioSourceEndOfData?.Invoke();
        }

        public static void AudioSourceDisable()
        {
            if (!IsAudioSourceEnabled)
                throw new InvalidOperationException("The audio source is not enabled");
            IsAudioSourceEnabled = false;
            MicState = DgnMicStateConstants.DgnMicStateOff;
        }

        public static void Log(long fileTime, long performanceCount, uint processId, uint threadId, string message)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "dictation-engine.log"), string.Format("{0:o} {1} {2}:{3} {4}{5}",
                DateTime.FromFileTimeUtc(fileTime), performanceCount, processId, threadId, message, Environment.NewLine));
        }
    }

    public class DgnEngineControlClass : DgnEngineControl
    {
        public string Speaker { get { return StandInEngine.Speaker; } }

        public DgnDictationSourceConstants DictationSource { get { return StandInEngine.DictationSource; } }

        public void set_Option(DgnEngineOptionConstants option, object value)
        {
            StandInEngine.Options[option] = value;
        }

        public void AudioSourceEnable(int channels, int samplesPerSecond, int bitsPerSample)
        {
            StandInEngine.AudioSourceEnable(channels, samplesPerSecond, bitsPerSample);
        }

        public void AudioSourcePushDataEx(byte[] data, bool endOfData)
        {
            StandInEngine.AudioSourcePushDataEx(data, endOfData);
        }

        public void AudioSourceDisable()
        {
            StandInEngine.AudioSourceDisable();
        }

        public void LogMsgFromCsharp(long fileTime, long performanceCount, uint processId, uint threadId, string message)
        {
            StandInEngine.Log(fileTime, performanceCount, processId, threadId, message);
        }

        public event DgnEngineEvents_SpeakerChangedEventHandler SpeakerChanged
        {
            add { StandInEngine.SpeakerChanged += value; }
            remove { StandInEngine.SpeakerChanged -= value; }
        }

        public event DgnEngineEvents_AudioSourceEndOfDataEventHandler AudioSourceEndOfData
        {
            add { StandInEngine.AudioSourceEndOfData += value; }
            remove { StandInEngine.AudioSourceEndOfData -= value; }
        }
    }

    public class DgnMicBtnClass : DgnMicBtn
    {
        public DgnMicStateConstants MicState
        {
            get { return StandInEngine.MicState; }
            set { StandInEngine.MicState = value; }
        }

        public event DgnMicBtnEvents_MicStateChangedEventHandler MicStateChanged
        {
            add { StandInEngine.MicStateChanged += value; }
            remove { StandInEngine.MicStateChanged -= value; }
        }
    }
}

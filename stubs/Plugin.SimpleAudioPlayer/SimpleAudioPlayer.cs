// Stand-in for the Plugin.SimpleAudioPlayer package: plays nothing, keeps the loaded file name, records what is played and tells the device.
using System;
using System.Collections.Generic;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        bool Load(string fileName);
        void Play();
    }

    public static class CrossSimpleAudioPlayer
    {
        public static SimpleAudioPlayerImplementation Current { get; } = new SimpleAudioPlayerImplementation();
    }

    public class SimpleAudioPlayerImplementation : ISimpleAudioPlayer
    {
        public string FileName { get; private set; }
        public List<string> Played { get; } = new List<string>();
        public event Action<string> Playing;

        public bool Load(string fileName)
        {
            FileName = fileName;
            return true;
        }

        public void Play()
        {
            lock (Played)
                Played.Add(FileName);
            Playing?.Invoke(FileName);
        }
    }
}

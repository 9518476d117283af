using System;
using System.Collections.Generic;
using System.IO;

namespace ELVIRO.Interfaces
{
    /// <summary>
    /// Manages audio playback for sound effects. Load sounds and place them into a queue
    /// by using <see cref="QueueSound(byte[], string, uint)"/> or similar. You can alternatively supply filenames
    /// to load the files as sounds. Use the resulting index to get its duration from
    /// <see cref="GetLength(int)"/>, the state of it (if its playing or not) from <see cref="IsPlaying(int)"/>,
    /// affect its volume with <see cref="GetVolume(int)"/> or <see cref="SetVolume(int, float)"/> etc.
    /// <para/>
    /// In terms of playback audio, you start it off with <see cref="PlaySound(int, bool, int)"/>
    /// that supports queue indexing, its ability to repeat and repeat interval.
    /// </summary>
    public interface ISoundManager
    {
        /// <summary>
        /// The internal audio device to use by default.
        /// </summary>
        /// <value>The index of the default device.</value>
        uint DefaultDeviceIndex { get; set; }

        /// <summary>
        /// Find the audio device by describing it.
        /// </summary>
        /// <param name="descriptor"> A name of the device to find.</param>
        /// <returns> Returns the device id if successfull.</returns>
        uint FindAudioDevice(string descriptor);

        /// <summary>
        /// Gets a list of audio output devices.
        /// </summary>
        /// <returns>A list of audio output devices.</returns>
        List<string> GetAudioOutputDevices();

        /// <summary>
        /// Gets the total length of a sound in the sound queue.
        /// </summary>
        /// <param name="queueIndex">The index in the sound queue to check.</param>
        /// <returns>The total length of the sound.</returns>
        TimeSpan GetLength(int queueIndex);

        /// <summary>
        /// Gets the master volume level of a device.
        /// </summary>
        /// <param name="deviceidx">The index of the device.</param>
        /// <returns>The volume.</returns>
        float GetMasterVolume(uint deviceidx);

        /// <summary>
        /// Gets whether or not a selected device is muted or not.
        /// </summary>
        /// <param name="deviceidx">The index of the device.</param>
        /// <returns>True if muted, false otherwise.</returns>
        bool GetMuted(uint deviceidx);

        /// <summary>
        /// Gets the volume of a sound in the sound queue.
        /// </summary>
        /// <param name="queueIndex">The index in the sound queue to get the volume of.</param>
        /// <returns>The volume of the sound.</returns>
        float GetVolume(int queueIndex);

        /// <summary>
        /// Determines if a sound in the sound queue is playing.
        /// </summary>
        /// <param name="queueIndex">The index in the sound queue to check.</param>
        /// <returns>True if playing, false otherwise.</returns>
        bool IsPlaying(int queueIndex);

        /// <summary>
        /// Play queue sound with the given index.
        /// </summary>
        /// <param name="queueIndex">The index in the sound queue to play.</param>
        /// <param name="repeat">Whether the sound repeats.</param>
        /// <param name="repeatintvl">The repeat interval.</param>
        void PlaySound(int queueIndex, bool repeat = false, int repeatintvl = 0);

        /// <summary>
        /// Queues a sound to be played from a byte array.
        /// </summary>
        /// <param name="filedata">A byte array holding sound data.</param>
        /// <param name="filetype">The format of the data.</param>
        /// <param name="deviceidx">The device index to load to.</param>
        /// <returns>A reference number / queue position.</returns>
        int QueueSound(byte[] filedata, string filetype = "mp3", uint deviceidx = 0);

        /// <summary>
        /// Queues a sound to be played from a file.
        /// </summary>
        /// <param name="filename">The file name of the sound.</param>
        /// <param name="deviceidx">The device index to load to.</param>
        /// <returns>A reference number / queue position.</returns>
        int QueueSound(string filename, uint deviceidx = 0);

        /// <summary>
        /// Queues a sound to be played from a file.
        /// </summary>
        /// <param name="filename">The file name of the sound.</param>
        /// <returns>A reference number / queue position.</returns>
        int QueueSound(string filename);

        /// <summary>
        /// Queues a sound to be played from a data source.
        /// </summary>
        /// <param name="filedata">The data source.</param>
        /// <param name="filetype">The file type of the data source.</param>
        /// <param name="deviceidx">The device index to load to.</param>
        /// <returns>A reference number / queue position.</returns>
        int QueueSound(UnmanagedMemoryStream filedata, string filetype = "mp3", uint deviceidx = 0);

        /// <summary>
        /// Sets the desired master volume of the selected output device.
        /// </summary>
        /// <param name="deviceidx">The index of the audio device.</param>
        /// <param name="volume">The desired volume.</param>
        void SetMasterVolume(uint deviceidx, float volume);

        /// <summary>
        /// Sets whether or not a selected device is muted or not.
        /// </summary>
        /// <param name="deviceidx">The index of the device.</param>
        /// <param name="ismuted">Wether to mute the device or not.</param>
        void SetMuted(uint deviceidx, bool ismuted);

        /// <summary>
        /// Set the volume of a sound in the sound queue.
        /// </summary>
        /// <param name="queueIndex">The index in the sound queue to set volume on.</param>
        /// <param name="value">The desired volume.</param>
        void SetVolume(int queueIndex, float value);

        /// <summary>
        /// Stops all audio currently playing.
        /// </summary>
        void StopAllSounds();

        /// <summary>
        /// Stops a sound playing.
        /// </summary>
        /// <param name="queueIndex">The queue index to stop; a reference number given when creating a new sound.</param>
        void StopSound(int queueIndex);

        /// <summary>
        /// A default interface member, so implementing classes never have to provide it. It is
        /// reachable only through an ISoundManager reference, not through a variable typed as the
        /// implementing class.
        /// </summary>
        [Obsolete("Renamed to GetMasterVolume in ELVIRO 3.0.")]
        public float GetMasterVolulme(uint deviceidx)
        {
            // Forwarding instead of duplicating keeps one implementation per class, so whatever
            // GetMasterVolume returns for a device, this returns too.
            return GetMasterVolume(deviceidx);
        }

        /// <summary>
        /// Also a default interface member: callers keep compiling, with an Obsolete warning, and
        /// implementers need to write only SetMasterVolume.
        /// </summary>
        [Obsolete("Renamed to SetMasterVolume in ELVIRO 3.0.")]
        public void SetMasterVolulme(uint deviceidx, float volume)
        {
            // Arguments pass straight through in the same order, device index first and volume
            // second.
            SetMasterVolume(deviceidx, volume);
        }
    }
}

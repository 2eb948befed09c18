/*
 * Writes a video file from raw frames through a native library named "codec". Init converts the
 * output path, and the sound path when that file exists, to ANSI strings and starts the native
 * encoder. It then allocates one unmanaged frame buffer of width*height*3 bytes. AddFrame copies
 * each frame into that buffer and encodes it, and CloseAvi closes the file, frees the buffer and
 * deletes the sound file. The isCreated flag is set only by a successful Init, and AddFrame and
 * CloseAvi do nothing until it is set.
 */
using UnityEngine;
using System;
using System.IO;
using System.Runtime.InteropServices;
using aux;
using Debug = UnityEngine.Debug;

public class AVIMaker
{
    private int aviWidth = 640;  
    private int aviHeight = 400; 
    private int bit_rate = 2048000;
    bool isCreated = false;

    IntPtr in_buffer = IntPtr.Zero;
    string inputFile;

    string soundFile;

    public AVIMaker(int w, int h, int BitRate, string WEBMpath, string SoundFile)
    {
        aviWidth = w;
        aviHeight = h;
        bit_rate = BitRate;
        inputFile = WEBMpath;
        soundFile = SoundFile;
    }

    [DllImport("codec", CallingConvention = CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern int av_vim_init_encoder(int width, int height, int bit_rate, IntPtr filename, IntPtr filenameAudio);

    [DllImport("codec", CallingConvention = CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern int av_vim_encode(IntPtr in_buffer);

    [DllImport("codec", CallingConvention = CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    private static extern void av_vim_close_file();

    public bool Init()
    {
        if (inputFile == null)
        {
            return false;
        }

        IntPtr output_filename = Marshal.StringToHGlobalAnsi(inputFile);
        IntPtr input_filename_audio = IntPtr.Zero;
        try
        {
            // The sound path goes to the encoder only when it is non-empty and the file exists;
            // otherwise a zero pointer is passed in its place.
            input_filename_audio = string.IsNullOrEmpty(soundFile) || !File.Exists(soundFile) ? IntPtr.Zero: Marshal.StringToHGlobalAnsi(soundFile);
        }
        catch (Exception)
        {
            input_filename_audio = IntPtr.Zero;
        }

        int ffmpegResult = av_vim_init_encoder(aviWidth, aviHeight, bit_rate, output_filename, input_filename_audio);

        // A negative native result counts as failure; isCreated stays false, so no buffer is
        // allocated and later calls do nothing.
        if (ffmpegResult < 0)
        {
            DebugConsole.LogError("Initiation AVI error: {0}", ffmpegResult);
            return false;
        }

        // One frame at 3 bytes per pixel, for example 640x400 gives 768000 bytes, so each frame
        // passed to AddFrame must be no longer than this.
        in_buffer = Marshal.AllocHGlobal(aviWidth * aviHeight * 3);
        isCreated = true;

        return true;
    }

    public bool AddFrame(byte[]  bytes)
    {
        // Before a successful Init, this reports success without encoding anything.
        if (!isCreated)
        {
            return true;
        }

        Marshal.Copy(bytes, 0, in_buffer, bytes.Length);

        int ffmpegResult = av_vim_encode(in_buffer);

        if (ffmpegResult < 0)
        {
            Debug.Log(String.Format("Error code = {0}", ffmpegResult.ToString()));
            return false;
        }

        return true;
    }

    public void CloseAvi()
    {
        if (!isCreated)
        {
            return;
        }

        Debug.Log("Close AVI");

        Debug.Log("Sound file: " + soundFile);

        av_vim_close_file();


        Marshal.FreeHGlobal(in_buffer);

        isCreated = false;

        // The sound file is removed once the video is closed, so each export uses it up.
        if (File.Exists(soundFile))
            File.Delete(soundFile);
    }
}

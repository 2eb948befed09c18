/* Stand-in for codec.dll, the ffmpeg-based video encoder that the viewer's AVIMaker P/Invokes
 * (av_vim_init_encoder, av_vim_encode, av_vim_close_file). It writes the frames it is given as an
 * uncompressed AVI (24-bit DIB frames, 30 frames a second) to the named file; the bit rate asks for
 * nothing here and the sound file is not muxed. A frame is width x height BGR bytes, the top row first, as
 * VideoTrackExporter's EncodeColor gives it. Answers 0 for success, < 0 for an error. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static FILE *file;
static int width, height, frames;
static long moviStart;
static uint8_t *row;
static uint32_t *index_offsets;
static int index_capacity;

static void u32(uint32_t v) { uint8_t b[4] = { v, v >> 8, v >> 16, v >> 24 }; fwrite(b, 1, 4, file); }
static void u16(uint16_t v) { uint8_t b[2] = { v, v >> 8 }; fwrite(b, 1, 2, file); }
static void tag(const char *t) { fwrite(t, 1, 4, file); }
static void put32(long at, uint32_t v) { long here = ftell(file); fseek(file, at, SEEK_SET); u32(v); fseek(file, here, SEEK_SET); }
static int stride(void) { return (width * 3 + 3) & ~3; }

int av_vim_init_encoder(int w, int h, int bit_rate, const char *filename, const char *filenameAudio)
{
    if (file || w <= 0 || h <= 0 || !filename)
        return -1;
    file = fopen(filename, "wb");
    if (!file)
        return -2;
    width = w; height = h; frames = 0;
    row = (uint8_t *)calloc(1, stride());
    tag("RIFF"); u32(0); tag("AVI ");
    tag("LIST"); u32(4 + 64 + 8 + 4 + 64 + 48); tag("hdrl");
    tag("avih"); u32(56);
    u32(1000000 / 30); u32(stride() * h * 30); u32(0); u32(0x10); /* AVIF_HASINDEX */
    u32(0); u32(0); u32(1); u32(stride() * h); u32(w); u32(h); u32(0); u32(0); u32(0); u32(0);
    tag("LIST"); u32(4 + 64 + 48); tag("strl");
    tag("strh"); u32(56); tag("vids"); tag("DIB ");
    u32(0); u16(0); u16(0); u32(0); u32(1); u32(30); u32(0); u32(0); u32(stride() * h); u32(0xFFFFFFFF); u32(0);
    u16(0); u16(0); u16(w); u16(h);
    tag("strf"); u32(40);
    u32(40); u32(w); u32(h); u16(1); u16(24); u32(0); u32(stride() * h); u32(0); u32(0); u32(0); u32(0);
    tag("LIST"); moviStart = ftell(file); u32(0); tag("movi");
    return 0;
}

int av_vim_encode(const uint8_t *in_buffer)
{
    if (!file)
        return -1;
    if (frames == index_capacity) {
        index_capacity = index_capacity ? index_capacity * 2 : 256;
        index_offsets = (uint32_t *)realloc(index_offsets, index_capacity * sizeof(uint32_t));
    }
    index_offsets[frames++] = (uint32_t)(ftell(file) - (moviStart + 4));
    tag("00db"); u32(stride() * height);
    for (int y = height - 1; y >= 0; y--) { /* a DIB holds its rows from the bottom up */
        memcpy(row, in_buffer + (size_t)y * width * 3, (size_t)width * 3);
        fwrite(row, 1, stride(), file);
    }
    return ferror(file) ? -3 : 0;
}

void av_vim_close_file(void)
{
    if (!file)
        return;
    long moviEnd = ftell(file);
    put32(moviStart, (uint32_t)(moviEnd - moviStart - 4));
    tag("idx1"); u32(frames * 16);
    for (int i = 0; i < frames; i++) { tag("00db"); u32(0x10); u32(index_offsets[i]); u32(stride() * height); }
    long end = ftell(file);
    put32(4, (uint32_t)(end - 8));
    put32(12 + 12 + 8 + 16, frames);        /* avih dwTotalFrames */
    put32(12 + 12 + 64 + 12 + 8 + 32, frames); /* strh dwLength */
    fclose(file);
    file = NULL;
    free(row); row = NULL;
    free(index_offsets); index_offsets = NULL; index_capacity = 0;
}

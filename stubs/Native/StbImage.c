/* Stand-in for StbImage.dll, the viewer's native build of the stb image libraries (decode, resize,
 * PNG encode) that StbImage/StbImage.cs P/Invokes. It hands every call on to Debian's build of the
 * same libraries (package libstb0, libstb.so.0): the stbi_* functions by the same name, and the
 * viewer's StbApi* wrappers to stbir_resize_uint8, stbir_resize_region and stbi_write_png_to_mem.
 * Without libstb the loads answer failure (NULL, 0). */
#include <dlfcn.h>
#include <stddef.h>

/* stb_image_resize.h: STBIR_TYPE_UINT8, STBIR_ALPHA_CHANNEL_NONE, STBIR_EDGE_CLAMP, STBIR_FILTER_DEFAULT, STBIR_COLORSPACE_LINEAR */
enum { TYPE_UINT8 = 0, ALPHA_NONE = -1, EDGE_CLAMP = 1, FILTER_DEFAULT = 0, COLORSPACE_LINEAR = 0 };

static void *Stb(const char *name)
{
    static void *lib;
    if (!lib)
        lib = dlopen("libstb.so.0", RTLD_NOW | RTLD_LOCAL);
    return lib ? dlsym(lib, name) : NULL;
}

int stbi_info_from_memory(const unsigned char *buffer, int len, int *x, int *y, int *comp)
{
    int (*f)(const unsigned char *, int, int *, int *, int *) = Stb("stbi_info_from_memory");
    return f ? f(buffer, len, x, y, comp) : 0;
}

void stbi_set_flip_vertically_on_load(int flag)
{
    void (*f)(int) = Stb("stbi_set_flip_vertically_on_load");
    if (f) f(flag);
}

unsigned char *stbi_load_from_memory(const unsigned char *buffer, int len, int *x, int *y, int *comp, int req_comp)
{
    unsigned char *(*f)(const unsigned char *, int, int *, int *, int *, int) = Stb("stbi_load_from_memory");
    return f ? f(buffer, len, x, y, comp, req_comp) : NULL;
}

void stbi_image_free(void *retval_from_stbi_load)
{
    void (*f)(void *) = Stb("stbi_image_free");
    if (f) f(retval_from_stbi_load);
}

void stbi_flip_vertically_on_write(int flip)
{
    void (*f)(int) = Stb("stbi_flip_vertically_on_write");
    if (f) f(flip);
}

int StbApiResize(const unsigned char *input_pixels, int input_w, int input_h, int input_stride_in_bytes,
                 unsigned char *output_pixels, int output_w, int output_h, int output_stride_in_bytes, int num_channels)
{
    int (*f)(const unsigned char *, int, int, int, unsigned char *, int, int, int, int) = Stb("stbir_resize_uint8");
    return f ? f(input_pixels, input_w, input_h, input_stride_in_bytes, output_pixels, output_w, output_h, output_stride_in_bytes, num_channels) : 0;
}

int StbApiResizeRegion(const unsigned char *input_pixels, int input_w, int input_h, int input_stride_in_bytes,
                       unsigned char *output_pixels, int output_w, int output_h, int output_stride_in_bytes, int num_channels,
                       float s0, float t0, float s1, float t1)
{
    int (*f)(const void *, int, int, int, void *, int, int, int, int, int, int, int, int, int, int, int, int, void *,
             float, float, float, float) = Stb("stbir_resize_region");
    return f ? f(input_pixels, input_w, input_h, input_stride_in_bytes, output_pixels, output_w, output_h, output_stride_in_bytes,
                 TYPE_UINT8, num_channels, ALPHA_NONE, 0, EDGE_CLAMP, EDGE_CLAMP, FILTER_DEFAULT, FILTER_DEFAULT,
                 COLORSPACE_LINEAR, NULL, s0, t0, s1, t1) : 0;
}

unsigned char *StbApiEncodePng(const unsigned char *pixels, int stride_bytes, int x, int y, int n, int *out_len)
{
    unsigned char *(*f)(const unsigned char *, int, int, int, int, int *) = Stb("stbi_write_png_to_mem");
    *out_len = 0;
    return f ? f(pixels, stride_bytes, x, y, n, out_len) : NULL;
}

/* Stand-in for macOS's QuickLook thumbnail wrapper (libQLThumbnailWrapper.dylib), built on this
 * machine under the name the program imports: decodes an image file, scales it to fit
 * maxDimension * scale pixels and hands back a PNG in memory that the caller frees with free(). */
#include <stdlib.h>
#include <string.h>
#define STB_IMAGE_IMPLEMENTATION
#include <stb/stb_image.h>
#define STB_IMAGE_RESIZE_IMPLEMENTATION
#include <stb/stb_image_resize.h>
#define STB_IMAGE_WRITE_IMPLEMENTATION
#include <stb/stb_image_write.h>

typedef struct { unsigned char *data; int length; } buffer;

static void append(void *context, void *data, int size)
{
    buffer *out = context;
    unsigned char *grown = realloc(out->data, out->length + size);
    if (!grown) return;
    memcpy(grown + out->length, data, size);
    out->data = grown;
    out->length += size;
}

int generate_thumbnail_for_image(const char *filepath, int maxDimension, double scale, unsigned char **outData, int *outLength)
{
    int width, height, channels;
    *outData = NULL;
    *outLength = 0;
    unsigned char *pixels = stbi_load(filepath, &width, &height, &channels, 4);
    if (!pixels) return -1;

    int limit = (int)(maxDimension * scale);
    double factor = width > height ? (double)limit / width : (double)limit / height;
    if (factor > 1) factor = 1;
    int w = (int)(width * factor), h = (int)(height * factor);
    if (w < 1) w = 1;
    if (h < 1) h = 1;

    unsigned char *scaled = malloc((size_t)w * h * 4);
    int ok = scaled && stbir_resize_uint8(pixels, width, height, 0, scaled, w, h, 0, 4);
    stbi_image_free(pixels);
    buffer png = { NULL, 0 };
    if (ok) ok = stbi_write_png_to_func(append, &png, w, h, 4, scaled, w * 4);
    free(scaled);
    if (!ok || !png.data) { free(png.data); return -2; }

    *outData = png.data;
    *outLength = png.length;
    return 0;
}

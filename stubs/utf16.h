/* UTF-16 to UTF-8 and back for the native stand-ins in stubs/, through the C library's iconv. */
#include <iconv.h>
#include <stdint.h>
#include <string.h>

/* Converts a NUL-terminated string; returns the bytes written, NUL included, or 0 when it does not fit. */
static inline size_t convert_string(const char *to, const char *from, const void *in, size_t in_bytes, void *out, size_t out_size)
{
    iconv_t cd = iconv_open(to, from);
    char *source = (char *)in, *target = out;
    size_t left = out_size, done;
    if (cd == (iconv_t)-1)
        return 0;
    done = iconv(cd, &source, &in_bytes, &target, &left);
    iconv_close(cd);
    return done == (size_t)-1 ? 0 : out_size - left;
}

static inline size_t utf16_to_utf8(const uint16_t *in, char *out, size_t out_size)
{
    size_t length = 0;
    while (in[length])
        length++;
    return convert_string("UTF-8", "UTF-16LE", in, (length + 1) * 2, out, out_size);
}

static inline size_t utf8_to_utf16(const char *in, uint16_t *out, size_t out_size)
{
    return convert_string("UTF-16LE", "UTF-8", in, strlen(in) + 1, out, out_size);
}

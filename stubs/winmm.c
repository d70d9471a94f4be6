/* Stand-in for Windows waveform output (winmm.dll): no sound device is opened. Each buffer
 * written is appended to the file named by LINKTV_WAVEOUT (if set) and returned at once. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define WHDR_DONE 1u
#define WHDR_PREPARED 2u

/* The layout of PcmPlayback.WaveHeader. */
typedef struct {
    char *data;
    uint32_t buffer_length, bytes_recorded;
    uintptr_t user;
    uint32_t flags, loops;
    void *next;
    uintptr_t reserved;
} wave_header;

typedef struct {
    FILE *file;
} wave_output;

uint32_t waveOutOpen(wave_output **output, uint32_t device, const void *format,
    uintptr_t callback, uintptr_t instance, uint32_t flags) {
    (void)device; (void)format; (void)callback; (void)instance; (void)flags;
    const char *path = getenv("LINKTV_WAVEOUT");
    *output = calloc(1, sizeof **output);
    if (path && *path) (*output)->file = fopen(path, "ab");
    return 0;
}

uint32_t waveOutPrepareHeader(wave_output *output, wave_header *header, uint32_t size) {
    (void)output; (void)size;
    header->flags |= WHDR_PREPARED;
    return 0;
}

uint32_t waveOutWrite(wave_output *output, wave_header *header, uint32_t size) {
    (void)size;
    if (output->file) {
        fwrite(header->data, 1, header->buffer_length, output->file);
        fflush(output->file);
    }
    header->flags |= WHDR_DONE;
    return 0;
}

uint32_t waveOutReset(wave_output *output) {
    (void)output;
    return 0;
}

uint32_t waveOutUnprepareHeader(wave_output *output, wave_header *header, uint32_t size) {
    (void)output; (void)size;
    header->flags &= ~WHDR_PREPARED;
    return 0;
}

uint32_t waveOutClose(wave_output *output) {
    if (output->file) fclose(output->file);
    free(output);
    return 0;
}

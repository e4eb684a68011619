/*
 * Stand-in for the Windows sound device behind winmm.dll's waveOut functions, for Mono on Linux,
 * where DllImport("winmm.dll") loads libwinmm.so from the executable's folder. It exports the
 * seven functions the player calls, with the layouts it declares. Like a device it plays each
 * queued buffer in real time, one after another: when a buffer's turn comes its 16-bit samples
 * are scaled by the channel levels of waveOutSetVolume and appended, as raw PCM, to the file that
 * the environment variable WINMM_STUB_OUTPUT names (nowhere when it is unset); once the buffer's
 * playing time has passed, the header is marked done.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALPARAM 11
#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02

#pragma pack(push, 2)
typedef struct {
    uint16_t format_tag;
    uint16_t channels;
    uint32_t samples_per_sec;
    uint32_t avg_bytes_per_sec;
    uint16_t block_align;
    uint16_t bits_per_sample;
    uint16_t size;
} WAVEFORMATEX;
#pragma pack(pop)

typedef struct wavehdr {
    char *data;
    uint32_t buffer_length;
    uint32_t bytes_recorded;
    uintptr_t user;
    volatile uint32_t flags;
    uint32_t loops;
    struct wavehdr *next;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    FILE *output;
    WAVEFORMATEX format;
    uint32_t volume;
    WAVEHDR *head;
    WAVEHDR *tail;
    int closing;
    struct timespec clock;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t player;
} device;

static void render(device *dev, const WAVEHDR *header)
{
    if (dev->output == NULL) {
        return;
    }

    uint32_t count = header->buffer_length;
    char *pcm = malloc(count);
    if (pcm == NULL) {
        return;
    }

    memcpy(pcm, header->data, count);
    if (dev->format.bits_per_sample == 16) {
        int16_t *samples = (int16_t *)pcm;
        uint32_t channels = dev->format.channels ? dev->format.channels : 1;
        for (uint32_t i = 0; i < count / 2; i++) {
            uint32_t level = i % channels == 1 ? dev->volume >> 16 : dev->volume & 0xFFFF;
            samples[i] = (int16_t)((int32_t)samples[i] * (int32_t)level / 0xFFFF);
        }
    }

    fwrite(pcm, 1, count, dev->output);
    fflush(dev->output);
    free(pcm);
}

/* Plays the queue: each buffer is due when the one before it has finished playing. */
static void *play(void *argument)
{
    device *dev = argument;
    pthread_mutex_lock(&dev->lock);
    while (!dev->closing) {
        WAVEHDR *header = dev->head;
        if (header == NULL) {
            pthread_cond_wait(&dev->wake, &dev->lock);
            continue;
        }

        struct timespec now;
        clock_gettime(CLOCK_REALTIME, &now);
        if (now.tv_sec > dev->clock.tv_sec || (now.tv_sec == dev->clock.tv_sec && now.tv_nsec > dev->clock.tv_nsec)) {
            dev->clock = now;
        }

        render(dev, header);
        long long nanoseconds = dev->format.avg_bytes_per_sec ? (long long)header->buffer_length * 1000000000LL / dev->format.avg_bytes_per_sec : 0;
        nanoseconds += dev->clock.tv_nsec;
        dev->clock.tv_sec += nanoseconds / 1000000000LL;
        dev->clock.tv_nsec = nanoseconds % 1000000000LL;

        /* A reset or close takes the buffer away meanwhile; then it is no longer the head. */
        while (!dev->closing && dev->head == header && pthread_cond_timedwait(&dev->wake, &dev->lock, &dev->clock) == 0) {
        }

        if (!dev->closing && dev->head == header) {
            dev->head = header->next;
            if (dev->head == NULL) {
                dev->tail = NULL;
            }
            header->flags |= WHDR_DONE;
        }
    }

    pthread_mutex_unlock(&dev->lock);
    return NULL;
}

int waveOutOpen(device **handle, uint32_t device_id, const WAVEFORMATEX *format, void *callback, void *instance, uint32_t flags)
{
    (void)device_id;
    (void)callback;
    (void)instance;
    (void)flags;
    if (handle == NULL || format == NULL) {
        return MMSYSERR_INVALPARAM;
    }

    device *dev = calloc(1, sizeof(device));
    if (dev == NULL) {
        return MMSYSERR_NOMEM;
    }

    const char *path = getenv("WINMM_STUB_OUTPUT");
    dev->output = path != NULL && *path != '\0' ? fopen(path, "ab") : NULL;
    dev->format = *format;
    dev->volume = 0xFFFFFFFF;
    pthread_mutex_init(&dev->lock, NULL);
    pthread_cond_init(&dev->wake, NULL);
    pthread_create(&dev->player, NULL, play, dev);
    *handle = dev;
    return MMSYSERR_NOERROR;
}

int waveOutSetVolume(device *dev, uint32_t volume)
{
    pthread_mutex_lock(&dev->lock);
    dev->volume = volume;
    pthread_mutex_unlock(&dev->lock);
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(device *dev, WAVEHDR *header, uint32_t size)
{
    (void)dev;
    (void)size;
    header->flags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(device *dev, WAVEHDR *header, uint32_t size)
{
    (void)dev;
    (void)size;
    header->flags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutWrite(device *dev, WAVEHDR *header, uint32_t size)
{
    (void)size;
    pthread_mutex_lock(&dev->lock);
    header->flags &= ~WHDR_DONE;
    header->next = NULL;
    if (dev->tail != NULL) {
        dev->tail->next = header;
    } else {
        dev->head = header;
    }
    dev->tail = header;
    pthread_cond_signal(&dev->wake);
    pthread_mutex_unlock(&dev->lock);
    return MMSYSERR_NOERROR;
}

/* Stops playing and hands every queued buffer back as done. */
int waveOutReset(device *dev)
{
    pthread_mutex_lock(&dev->lock);
    for (WAVEHDR *header = dev->head; header != NULL; header = header->next) {
        header->flags |= WHDR_DONE;
    }
    dev->head = NULL;
    dev->tail = NULL;
    pthread_cond_signal(&dev->wake);
    pthread_mutex_unlock(&dev->lock);
    return MMSYSERR_NOERROR;
}

int waveOutClose(device *dev)
{
    pthread_mutex_lock(&dev->lock);
    dev->closing = 1;
    pthread_cond_signal(&dev->wake);
    pthread_mutex_unlock(&dev->lock);
    pthread_join(dev->player, NULL);
    if (dev->output != NULL) {
        fclose(dev->output);
    }
    pthread_mutex_destroy(&dev->lock);
    pthread_cond_destroy(&dev->wake);
    free(dev);
    return MMSYSERR_NOERROR;
}

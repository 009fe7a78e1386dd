/*
 * Stand-in for the Windows modules that WelmeVo.dll calls, for Linux under Mono only
 * (WelmeVo.dll.config maps kernel32.dll, ole32.dll and mfplat.dll here on non-Windows systems):
 *   kernel32.dll  LoadLibraryW, FreeLibrary (dlopen and dlclose; the three Media Foundation modules
 *                 load this library itself)
 *   mfplat.dll    MFStartup, MFCreateMediaType, MFCreateSample, MFCreateMemoryBuffer
 *   ole32.dll     CoCreateInstance for the H.264 encoder (mfh264enc.dll) and decoder
 *                 (msmpeg2vdec.dll) transforms
 * The objects keep the real COM vtable layouts. Only the slots that MediaFoundationInterop calls do
 * work; every other slot answers E_NOTIMPL. The encoder does not compress: each NV12 frame becomes
 * one Annex B access unit whose slice carries the frame itself, and the decoder turns such access
 * units back into NV12 frames. It decodes no real H.264.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int32_t HRESULT;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define MF_E_ATTRIBUTENOTFOUND ((HRESULT)0xC00D36E6)
#define MF_E_INVALIDMEDIATYPE ((HRESULT)0xC00D36B4)
#define MF_E_BUFFERTOOSMALL ((HRESULT)0xC00D36B1)
#define MF_E_NOTACCEPTING ((HRESULT)0xC00D36B0)
#define MF_E_NO_MORE_TYPES ((HRESULT)0xC00D36B9)
#define MF_E_TRANSFORM_TYPE_NOT_SET ((HRESULT)0xC00D6D60)
#define MF_E_TRANSFORM_STREAM_CHANGE ((HRESULT)0xC00D6D61)
#define MF_E_TRANSFORM_NEED_MORE_INPUT ((HRESULT)0xC00D6D72)
#define MFT_MESSAGE_COMMAND_FLUSH 0
#define MFT_MESSAGE_NOTIFY_BEGIN_STREAMING 0x10000000

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IMFAttributes = { 0x2CD2D921, 0xC447, 0x44A7, { 0xA1, 0x3C, 0x4A, 0xDA, 0xBF, 0xC2, 0x47, 0xE3 } };
static const GUID IID_IMFMediaType = { 0x44AE0FA8, 0xEA31, 0x4109, { 0x8D, 0x2E, 0x4C, 0xAE, 0x49, 0x97, 0xC5, 0x55 } };
static const GUID IID_IMFSample = { 0xC40A00F2, 0xB93A, 0x4D80, { 0xAE, 0x8C, 0x5A, 0x1C, 0x63, 0x4F, 0x58, 0xE4 } };
static const GUID IID_IMFMediaBuffer = { 0x045FA593, 0x8799, 0x42B8, { 0xBC, 0x8D, 0x89, 0x68, 0xC6, 0x45, 0x35, 0x07 } };
static const GUID IID_IMFTransform = { 0xBF94C121, 0x5B05, 0x4E6F, { 0x80, 0x00, 0xBA, 0x59, 0x89, 0x61, 0x41, 0x4D } };
static const GUID CLSID_Encoder = { 0x6CA50344, 0x051A, 0x4DED, { 0x97, 0x79, 0xA4, 0x33, 0x05, 0x16, 0x5E, 0x35 } };
static const GUID CLSID_Decoder = { 0x62CE7E72, 0x4C71, 0x4D20, { 0xB1, 0x5D, 0x45, 0x28, 0x31, 0xA8, 0x7D, 0x9D } };
static const GUID MFMediaType_Video = { 0x73646976, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 } };
static const GUID MFVideoFormat_H264 = { 0x34363248, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 } };
static const GUID MFVideoFormat_NV12 = { 0x3231564E, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 } };
static const GUID MF_MT_MAJOR_TYPE = { 0x48EBA18E, 0xF8C9, 0x4687, { 0xBF, 0x11, 0x0A, 0x74, 0xC9, 0xF9, 0x6A, 0x8F } };
static const GUID MF_MT_SUBTYPE = { 0xF7E34C9A, 0x42E8, 0x4714, { 0xB7, 0x4B, 0xCB, 0x29, 0xD7, 0x2C, 0x35, 0xE5 } };
static const GUID MF_MT_FRAME_SIZE = { 0x1652C33D, 0xD6B2, 0x4012, { 0xB8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xA3, 0x7D } };
static const GUID MF_MT_MAX_KEYFRAME_SPACING = { 0xC16EB52B, 0x73A1, 0x476F, { 0x8D, 0x62, 0x83, 0x9D, 0x6A, 0x02, 0x06, 0x52 } };

enum { ITEM_UINT32, ITEM_UINT64, ITEM_GUID };
typedef struct { GUID key; int type; uint64_t number; GUID guid; } Item;

typedef struct { int32_t dwFlags, cbSize, cbAlignment; } OutputStreamInfo;

/* One struct serves every object kind; each kind uses only its own fields. */
typedef struct Object
{
    void **vtbl;
    int refs;
    const GUID *iid, *base_iid;
    Item items[32];                     /* attribute store, media type */
    int item_count;
    uint8_t *data;                      /* memory buffer */
    uint32_t max_length, length;
    struct Object *buffer;              /* sample: its one buffer */
    int64_t time, duration;
    int encoder;                        /* transforms */
    struct Object *attributes;
    int input_set, output_set, stream_change, sps_seen;
    uint32_t width, height, keyframe_spacing;
    uint64_t frames;
    uint8_t *pending;
    uint32_t pending_length;
    int64_t pending_time, pending_duration;
} Object;

static void *attributes_vtbl[33], *media_type_vtbl[38], *sample_vtbl[47], *buffer_vtbl[8], *transform_vtbl[26];

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static Object *new_object(void **vtbl, const GUID *iid, const GUID *base_iid)
{
    Object *object = calloc(1, sizeof(Object));
    if (object)
    {
        object->vtbl = vtbl;
        object->refs = 1;
        object->iid = iid;
        object->base_iid = base_iid;
    }
    return object;
}

static HRESULT query_interface(Object *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, self->iid, sizeof(GUID))
        || (self->base_iid && !memcmp(iid, self->base_iid, sizeof(GUID))))
    {
        self->refs++;
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static uint32_t add_ref(Object *self) { return ++self->refs; }

static uint32_t release(Object *self)
{
    int refs = --self->refs;
    if (refs == 0)
    {
        if (self->buffer) release(self->buffer);
        if (self->attributes) release(self->attributes);
        free(self->data);
        free(self->pending);
        free(self);
    }
    return refs;
}

/* Attribute store */

static Item *find_item(Object *self, const GUID *key, int type)
{
    for (int i = 0; i < self->item_count; i++)
    {
        if (!memcmp(&self->items[i].key, key, sizeof(GUID))) return self->items[i].type == type ? &self->items[i] : NULL;
    }
    return NULL;
}

static Item *put_item(Object *self, const GUID *key, int type)
{
    Item *item = NULL;
    for (int i = 0; i < self->item_count && !item; i++)
    {
        if (!memcmp(&self->items[i].key, key, sizeof(GUID))) item = &self->items[i];
    }
    if (!item && self->item_count < 32) item = &self->items[self->item_count++];
    if (item)
    {
        item->key = *key;
        item->type = type;
    }
    return item;
}

static uint64_t number_or(Object *self, const GUID *key, int type, uint64_t fallback)
{
    Item *item = find_item(self, key, type);
    return item ? item->number : fallback;
}

static HRESULT get_guid(Object *self, const GUID *key, GUID *value)
{
    Item *item = find_item(self, key, ITEM_GUID);
    if (!item) return MF_E_ATTRIBUTENOTFOUND;
    *value = item->guid;
    return S_OK;
}

static HRESULT set_number(Object *self, const GUID *key, int type, uint64_t value)
{
    Item *item = put_item(self, key, type);
    if (!item) return E_OUTOFMEMORY;
    item->number = value;
    return S_OK;
}

static HRESULT set_uint32(Object *self, const GUID *key, uint32_t value) { return set_number(self, key, ITEM_UINT32, value); }
static HRESULT set_uint64(Object *self, const GUID *key, uint64_t value) { return set_number(self, key, ITEM_UINT64, value); }

static HRESULT set_guid(Object *self, const GUID *key, const GUID *value)
{
    Item *item = put_item(self, key, ITEM_GUID);
    if (!item) return E_OUTOFMEMORY;
    item->guid = *value;
    return S_OK;
}

static int has_subtype(Object *type, const GUID *subtype)
{
    GUID value;
    return get_guid(type, &MF_MT_SUBTYPE, &value) == S_OK && !memcmp(&value, subtype, sizeof(GUID));
}

/* Memory buffer and sample */

static HRESULT buffer_lock(Object *self, uint8_t **data, uint32_t *max_length, uint32_t *length)
{
    if (!data) return E_POINTER;
    *data = self->data;
    if (max_length) *max_length = self->max_length;
    if (length) *length = self->length;
    return S_OK;
}

static HRESULT buffer_unlock(Object *self) { (void)self; return S_OK; }

static HRESULT buffer_set_current_length(Object *self, uint32_t length)
{
    if (length > self->max_length) return E_INVALIDARG;
    self->length = length;
    return S_OK;
}

static HRESULT sample_set_time(Object *self, int64_t time) { self->time = time; return S_OK; }
static HRESULT sample_set_duration(Object *self, int64_t duration) { self->duration = duration; return S_OK; }

static HRESULT sample_contiguous_buffer(Object *self, Object **buffer)
{
    if (!buffer) return E_POINTER;
    if (!self->buffer) return E_INVALIDARG;
    add_ref(self->buffer);
    *buffer = self->buffer;
    return S_OK;
}

/* This stand-in holds one buffer a sample, which is all that MediaFoundationInterop adds. */
static HRESULT sample_add_buffer(Object *self, Object *buffer)
{
    if (!buffer) return E_POINTER;
    if (self->buffer) return E_NOTIMPL;
    add_ref(buffer);
    self->buffer = buffer;
    return S_OK;
}

/* Annex B framing with emulation prevention: no 00 00 0x (x <= 3) inside a NAL unit. Every NAL
   unit ends in the RBSP stop byte 0x80, so none ends in a zero byte. */

static uint32_t put_nal(uint8_t *out, uint8_t header, const uint8_t *payload, uint32_t length)
{
    uint32_t n = 0;
    int zeros = 0;
    out[n++] = 0; out[n++] = 0; out[n++] = 0; out[n++] = 1; out[n++] = header;
    for (uint32_t i = 0; i <= length; i++)
    {
        uint8_t byte = i < length ? payload[i] : 0x80;
        if (zeros >= 2 && byte <= 3)
        {
            out[n++] = 3;
            zeros = 0;
        }
        out[n++] = byte;
        zeros = byte == 0 ? zeros + 1 : 0;
    }
    return n;
}

/* Undoes put_nal's escaping in place and drops the stop byte; returns the payload length. */
static uint32_t unescape(uint8_t *payload, uint32_t length)
{
    uint32_t n = 0;
    int zeros = 0;
    for (uint32_t i = 0; i < length; i++)
    {
        if (zeros >= 2 && payload[i] == 3)
        {
            zeros = 0;
            continue;
        }
        zeros = payload[i] == 0 ? zeros + 1 : 0;
        payload[n++] = payload[i];
    }
    return n > 0 && payload[n - 1] == 0x80 ? n - 1 : n;
}

static uint32_t frame_bytes(Object *self) { return self->width * self->height * 3 / 2; }

static void take_pending(Object *self, uint8_t *data, uint32_t length, Object *sample)
{
    free(self->pending);
    self->pending = data;
    self->pending_length = length;
    self->pending_time = sample->time;
    self->pending_duration = sample->duration;
}

/* SPS, PPS and an IDR slice for the first frame after streaming starts and every
   keyframe_spacing frames after that; a non-IDR slice otherwise. */
static HRESULT encode(Object *self, Object *sample)
{
    uint32_t size = frame_bytes(self);
    if (!sample->buffer || sample->buffer->length < size) return E_INVALIDARG;
    uint8_t *out = malloc(size + size / 2 + 64);
    if (!out) return E_OUTOFMEMORY;
    uint32_t n = 0;
    int key = self->frames == 0 || (self->keyframe_spacing > 0 && self->frames % self->keyframe_spacing == 0);
    if (key)
    {
        uint8_t sps[8] = { self->width >> 24, self->width >> 16, self->width >> 8, self->width,
                           self->height >> 24, self->height >> 16, self->height >> 8, self->height };
        n += put_nal(out + n, 0x67, sps, sizeof sps);
        n += put_nal(out + n, 0x68, NULL, 0);
    }
    n += put_nal(out + n, key ? 0x65 : 0x41, sample->buffer->data, size);
    self->frames++;
    take_pending(self, out, n, sample);
    return S_OK;
}

/* The first SPS, and any later one with a new frame size, makes the next ProcessOutput report a stream change; slices before
   the first SPS are dropped, as a real decoder drops frames until it has the parameter sets. */
static HRESULT decode(Object *self, Object *sample)
{
    if (!sample->buffer) return E_INVALIDARG;
    uint32_t length = sample->buffer->length;
    uint8_t *bytes = malloc(length ? length : 1);
    if (!bytes) return E_OUTOFMEMORY;
    memcpy(bytes, sample->buffer->data, length);
    uint8_t *frame = NULL;
    uint32_t frame_length = 0;
    uint32_t i = 0;
    while (i + 3 <= length)
    {
        if (bytes[i] || bytes[i + 1] || bytes[i + 2] != 1)
        {
            i++;
            continue;
        }
        uint32_t start = i + 3, end = start;
        while (end + 3 <= length && (bytes[end] || bytes[end + 1] || bytes[end + 2] != 1)) end++;
        if (end + 3 > length) end = length;
        uint32_t next = end;
        while (end > start && bytes[end - 1] == 0) end--;
        if (end > start)
        {
            int type = bytes[start] & 0x1F;
            uint32_t payload_length = unescape(bytes + start + 1, end - start - 1);
            uint8_t *payload = bytes + start + 1;
            if (type == 7 && payload_length >= 8)
            {
                uint32_t width = (uint32_t)payload[0] << 24 | payload[1] << 16 | payload[2] << 8 | payload[3];
                uint32_t height = (uint32_t)payload[4] << 24 | payload[5] << 16 | payload[6] << 8 | payload[7];
                if (!self->sps_seen || width != self->width || height != self->height)
                {
                    self->width = width;
                    self->height = height;
                    self->sps_seen = 1;
                    self->stream_change = 1;
                }
            }
            else if ((type == 1 || type == 5) && self->sps_seen)
            {
                frame = payload;
                frame_length = payload_length;
            }
        }
        i = next;
    }
    if (!frame || frame_length != frame_bytes(self))
    {
        free(bytes);
        return frame ? E_INVALIDARG : S_OK;
    }
    /* The frame moves to the start of the working copy, which becomes the pending output. */
    memmove(bytes, frame, frame_length);
    take_pending(self, bytes, frame_length, sample);
    return S_OK;
}

/* Transforms */

static HRESULT transform_output_stream_info(Object *self, uint32_t stream, OutputStreamInfo *info)
{
    (void)stream;
    if (!info) return E_POINTER;
    if (!self->input_set || !self->output_set) return MF_E_TRANSFORM_TYPE_NOT_SET;
    info->dwFlags = 0;
    info->cbSize = self->encoder ? frame_bytes(self) * 3 / 2 + 64 : frame_bytes(self);
    info->cbAlignment = 0;
    return S_OK;
}

static HRESULT transform_attributes(Object *self, Object **attributes)
{
    if (!attributes) return E_POINTER;
    add_ref(self->attributes);
    *attributes = self->attributes;
    return S_OK;
}

/* The encoder offers NV12 input once its H.264 output is set; the decoder offers NV12 output
   once its H.264 input is set. */
static HRESULT available_type(Object *self, int input, uint32_t index, Object **type)
{
    if (!type) return E_POINTER;
    int nv12 = input == self->encoder;
    if (nv12 && !(self->encoder ? self->output_set : self->input_set)) return MF_E_TRANSFORM_TYPE_NOT_SET;
    if (index > 0) return MF_E_NO_MORE_TYPES;
    Object *created = new_object(media_type_vtbl, &IID_IMFMediaType, &IID_IMFAttributes);
    if (!created) return E_OUTOFMEMORY;
    set_guid(created, &MF_MT_MAJOR_TYPE, &MFMediaType_Video);
    set_guid(created, &MF_MT_SUBTYPE, nv12 ? &MFVideoFormat_NV12 : &MFVideoFormat_H264);
    if (nv12 && self->width > 0) set_uint64(created, &MF_MT_FRAME_SIZE, (uint64_t)self->width << 32 | self->height);
    *type = created;
    return S_OK;
}

static HRESULT transform_input_available_type(Object *self, uint32_t stream, uint32_t index, Object **type)
{
    (void)stream;
    return available_type(self, 1, index, type);
}

static HRESULT transform_output_available_type(Object *self, uint32_t stream, uint32_t index, Object **type)
{
    (void)stream;
    return available_type(self, 0, index, type);
}

/* Like the real transforms, the encoder takes its output type first and the decoder its input
   type first. The encoder's frame size comes from its H.264 type, and its NV12 type must match
   it; the decoder's comes from the SPS, or from its NV12 type until an SPS has arrived. */
static HRESULT set_type(Object *self, int input, Object *type)
{
    if (!type) return E_POINTER;
    int nv12 = input == self->encoder;
    if (!has_subtype(type, nv12 ? &MFVideoFormat_NV12 : &MFVideoFormat_H264)) return MF_E_INVALIDMEDIATYPE;
    if (nv12 && !(self->encoder ? self->output_set : self->input_set)) return MF_E_TRANSFORM_TYPE_NOT_SET;
    uint64_t size = number_or(type, &MF_MT_FRAME_SIZE, ITEM_UINT64, 0);
    if (self->encoder && !input)
    {
        if (size == 0) return MF_E_INVALIDMEDIATYPE;
        self->width = (uint32_t)(size >> 32);
        self->height = (uint32_t)size;
        self->keyframe_spacing = (uint32_t)number_or(type, &MF_MT_MAX_KEYFRAME_SPACING, ITEM_UINT32, 0);
    }
    else if (self->encoder && size != ((uint64_t)self->width << 32 | self->height)) return MF_E_INVALIDMEDIATYPE;
    else if (!self->encoder && !input)
    {
        if (size == 0) return MF_E_INVALIDMEDIATYPE;
        if (!self->sps_seen)
        {
            self->width = (uint32_t)(size >> 32);
            self->height = (uint32_t)size;
        }
        self->stream_change = 0;
    }
    if (input) self->input_set = 1;
    else self->output_set = 1;
    return S_OK;
}

static HRESULT transform_set_input_type(Object *self, uint32_t stream, Object *type, uint32_t flags)
{
    (void)stream; (void)flags;
    return set_type(self, 1, type);
}

static HRESULT transform_set_output_type(Object *self, uint32_t stream, Object *type, uint32_t flags)
{
    (void)stream; (void)flags;
    return set_type(self, 0, type);
}

/* Flush drops the pending output and streaming restarts the key-frame count; end of stream and
   end of streaming need no work here. */
static HRESULT transform_process_message(Object *self, uint32_t message, uintptr_t param)
{
    (void)param;
    if (message == MFT_MESSAGE_COMMAND_FLUSH)
    {
        free(self->pending);
        self->pending = NULL;
    }
    if (message == MFT_MESSAGE_NOTIFY_BEGIN_STREAMING) self->frames = 0;
    return S_OK;
}

static HRESULT transform_process_input(Object *self, uint32_t stream, Object *sample, uint32_t flags)
{
    (void)stream; (void)flags;
    if (!sample) return E_POINTER;
    if (!self->input_set || !self->output_set) return MF_E_TRANSFORM_TYPE_NOT_SET;
    if (self->pending) return MF_E_NOTACCEPTING;
    return self->encoder ? encode(self, sample) : decode(self, sample);
}

typedef struct { uint32_t dwStreamID; Object *pSample; uint32_t dwStatus; void *pEvents; } OutputDataBuffer;

static HRESULT transform_process_output(Object *self, uint32_t flags, uint32_t count, OutputDataBuffer *buffers, uint32_t *status)
{
    (void)flags;
    if (count != 1 || !buffers || !status) return E_INVALIDARG;
    *status = 0;
    buffers[0].dwStatus = 0;
    buffers[0].pEvents = NULL;
    if (self->stream_change) return MF_E_TRANSFORM_STREAM_CHANGE;
    if (!self->pending) return MF_E_TRANSFORM_NEED_MORE_INPUT;
    Object *sample = buffers[0].pSample;
    if (!sample || !sample->buffer) return E_POINTER;
    if (sample->buffer->max_length < self->pending_length) return MF_E_BUFFERTOOSMALL;
    memcpy(sample->buffer->data, self->pending, self->pending_length);
    sample->buffer->length = self->pending_length;
    sample->time = self->pending_time;
    sample->duration = self->pending_duration;
    free(self->pending);
    self->pending = NULL;
    return S_OK;
}

/* Exports */

__attribute__((constructor)) static void build_vtables(void)
{
    void **tables[] = { attributes_vtbl, media_type_vtbl, sample_vtbl, buffer_vtbl, transform_vtbl };
    int sizes[] = { 33, 38, 47, 8, 26 };
    for (int t = 0; t < 5; t++)
    {
        for (int i = 0; i < sizes[t]; i++) tables[t][i] = (void *)not_implemented;
        tables[t][0] = (void *)query_interface;
        tables[t][1] = (void *)add_ref;
        tables[t][2] = (void *)release;
    }
    attributes_vtbl[21] = media_type_vtbl[21] = (void *)set_uint32;
    media_type_vtbl[10] = (void *)get_guid;
    media_type_vtbl[22] = (void *)set_uint64;
    media_type_vtbl[24] = (void *)set_guid;
    sample_vtbl[36] = (void *)sample_set_time;
    sample_vtbl[38] = (void *)sample_set_duration;
    sample_vtbl[41] = (void *)sample_contiguous_buffer;
    sample_vtbl[42] = (void *)sample_add_buffer;
    buffer_vtbl[3] = (void *)buffer_lock;
    buffer_vtbl[4] = (void *)buffer_unlock;
    buffer_vtbl[6] = (void *)buffer_set_current_length;
    transform_vtbl[7] = (void *)transform_output_stream_info;
    transform_vtbl[8] = (void *)transform_attributes;
    transform_vtbl[13] = (void *)transform_input_available_type;
    transform_vtbl[14] = (void *)transform_output_available_type;
    transform_vtbl[15] = (void *)transform_set_input_type;
    transform_vtbl[16] = (void *)transform_set_output_type;
    transform_vtbl[23] = (void *)transform_process_message;
    transform_vtbl[24] = (void *)transform_process_input;
    transform_vtbl[25] = (void *)transform_process_output;
}

void *LoadLibraryW(const uint16_t *name)
{
    char narrow[1024];
    size_t n = 0;
    for (; name && name[n] && n < sizeof narrow - 1; n++) narrow[n] = name[n] < 0x80 ? (char)name[n] : '?';
    narrow[n] = 0;
    if (!strcasecmp(narrow, "mfplat.dll") || !strcasecmp(narrow, "mfh264enc.dll") || !strcasecmp(narrow, "msmpeg2vdec.dll"))
    {
        Dl_info self;
        if (!dladdr((void *)LoadLibraryW, &self)) return NULL;
        return dlopen(self.dli_fname, RTLD_NOW);
    }
    return dlopen(narrow, RTLD_NOW);
}

int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}

HRESULT MFStartup(uint32_t version, uint32_t flags)
{
    (void)version; (void)flags;
    return S_OK;
}

static HRESULT create(void **vtbl, const GUID *iid, const GUID *base_iid, Object **out)
{
    if (!out) return E_POINTER;
    *out = new_object(vtbl, iid, base_iid);
    return *out ? S_OK : E_OUTOFMEMORY;
}

HRESULT MFCreateMediaType(Object **type) { return create(media_type_vtbl, &IID_IMFMediaType, &IID_IMFAttributes, type); }
HRESULT MFCreateSample(Object **sample) { return create(sample_vtbl, &IID_IMFSample, &IID_IMFAttributes, sample); }

HRESULT MFCreateMemoryBuffer(uint32_t max_length, Object **buffer)
{
    HRESULT hr = create(buffer_vtbl, &IID_IMFMediaBuffer, NULL, buffer);
    if (hr < 0) return hr;
    (*buffer)->data = calloc(1, max_length ? max_length : 1);
    (*buffer)->max_length = max_length;
    if (!(*buffer)->data)
    {
        release(*buffer);
        *buffer = NULL;
        return E_OUTOFMEMORY;
    }
    return S_OK;
}

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)outer; (void)context;
    if (!out) return E_POINTER;
    *out = NULL;
    int encoder = !memcmp(clsid, &CLSID_Encoder, sizeof(GUID));
    if (!encoder && memcmp(clsid, &CLSID_Decoder, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    Object *transform = new_object(transform_vtbl, &IID_IMFTransform, NULL);
    Object *attributes = new_object(attributes_vtbl, &IID_IMFAttributes, NULL);
    if (!transform || !attributes)
    {
        free(transform);
        free(attributes);
        return E_OUTOFMEMORY;
    }
    transform->encoder = encoder;
    transform->attributes = attributes;
    HRESULT hr = query_interface(transform, iid, out);
    release(transform);
    return hr;
}

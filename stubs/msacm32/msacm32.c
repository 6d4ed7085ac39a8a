/* Stand-in for msacm32.dll, the Windows Audio Compression Manager, as far as NAudio 1.10.0's
 * WaveFormatConversionStream uses it to turn PCM into GSM 6.10 (AudioConvertion.WaveToGsm):
 * acmStreamOpen, acmStreamSize, acmStreamPrepareHeader, acmStreamConvert,
 * acmStreamUnprepareHeader and acmStreamClose. One codec: 16-bit mono PCM -> GSM 6.10 in the
 * WAV49 layout (two 160-sample frames packed in one 65-byte block, format tag 0x31, as NAudio's
 * Gsm610WaveFormat says), encoded by Debian's libgsm1 (gsm_option GSM_OPT_WAV49).
 * Built by build.sh into build/native/libmsacm32.so; NAudio reaches it through the dllmaps of
 * build/NAudio.dll.config (msacm32.dll and Msacm32.dll). */
#include <gsm.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALFLAG 10
#define MMSYSERR_INVALPARAM 11
#define ACMERR_NOTPOSSIBLE 512
#define ACM_STREAMOPENF_QUERY 0x1
#define ACM_STREAMSIZEF_DESTINATION 0x1
#define ACM_STREAMCONVERTF_START 0x10
#define ACMSTREAMHEADER_STATUSF_DONE 0x10000
#define ACMSTREAMHEADER_STATUSF_PREPARED 0x20000
#define PCM_BLOCK 640 /* 320 samples of 16 bits */
#define GSM_BLOCK 65

#pragma pack(push, 2)
typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec;
                 uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
#pragma pack(pop)

typedef struct { uint32_t cbStruct, fdwStatus; uintptr_t dwUser; uint8_t *pbSrc;
                 uint32_t cbSrcLength, cbSrcLengthUsed; uintptr_t dwSrcUser; uint8_t *pbDst;
                 uint32_t cbDstLength, cbDstLengthUsed; uintptr_t dwDstUser; } ACMSTREAMHEADER;

typedef struct { gsm codec; } ACMSTREAM;

static int supported(const WAVEFORMATEX *src, const WAVEFORMATEX *dst)
{
	return src->wFormatTag == 1 && src->nChannels == 1 && src->wBitsPerSample == 16
		&& dst->wFormatTag == 0x31 && dst->nChannels == 1 && dst->nBlockAlign == GSM_BLOCK
		&& dst->nSamplesPerSec == src->nSamplesPerSec;
}

static gsm new_codec(void)
{
	int one = 1;
	gsm g = gsm_create();
	if (g) gsm_option(g, GSM_OPT_WAV49, &one);
	return g;
}

int acmStreamOpen(ACMSTREAM **phas, void *had, const WAVEFORMATEX *pwfxSrc, const WAVEFORMATEX *pwfxDst,
                  void *pwfltr, uintptr_t dwCallback, uintptr_t dwInstance, uint32_t fdwOpen)
{
	(void)had; (void)dwCallback; (void)dwInstance;
	if (!pwfxSrc || !pwfxDst || pwfltr) return MMSYSERR_INVALPARAM;
	if (!supported(pwfxSrc, pwfxDst)) return ACMERR_NOTPOSSIBLE;
	if (fdwOpen & ACM_STREAMOPENF_QUERY) return MMSYSERR_NOERROR;
	if (!phas) return MMSYSERR_INVALPARAM;
	ACMSTREAM *as = calloc(1, sizeof *as);
	if (!as || !(as->codec = new_codec())) { free(as); return ACMERR_NOTPOSSIBLE; }
	*phas = as;
	return MMSYSERR_NOERROR;
}

int acmStreamSize(ACMSTREAM *has, uint32_t cbInput, uint32_t *pdwOutputBytes, uint32_t fdwSize)
{
	if (!has) return MMSYSERR_INVALHANDLE;
	if (!pdwOutputBytes) return MMSYSERR_INVALPARAM;
	if (fdwSize & ACM_STREAMSIZEF_DESTINATION)
		*pdwOutputBytes = cbInput / GSM_BLOCK * PCM_BLOCK;
	else
		*pdwOutputBytes = (cbInput + PCM_BLOCK - 1) / PCM_BLOCK * GSM_BLOCK;
	return *pdwOutputBytes ? MMSYSERR_NOERROR : ACMERR_NOTPOSSIBLE;
}

int acmStreamPrepareHeader(ACMSTREAM *has, ACMSTREAMHEADER *pash, uint32_t fdwPrepare)
{
	if (!has) return MMSYSERR_INVALHANDLE;
	if (!pash || pash->cbStruct < sizeof *pash) return MMSYSERR_INVALPARAM;
	if (fdwPrepare) return MMSYSERR_INVALFLAG;
	pash->fdwStatus |= ACMSTREAMHEADER_STATUSF_PREPARED;
	return MMSYSERR_NOERROR;
}

int acmStreamUnprepareHeader(ACMSTREAM *has, ACMSTREAMHEADER *pash, uint32_t fdwUnprepare)
{
	(void)fdwUnprepare;
	if (!has) return MMSYSERR_INVALHANDLE;
	if (!pash || pash->cbStruct < sizeof *pash) return MMSYSERR_INVALPARAM;
	pash->fdwStatus &= ~ACMSTREAMHEADER_STATUSF_PREPARED;
	return MMSYSERR_NOERROR;
}

/* Encodes the whole 640-byte PCM blocks of the source that fit into the destination; the rest of
 * the source stays unused (cbSrcLengthUsed tells how much was taken), as with ACM's block
 * alignment. START begins a new stream: the WAV49 packing restarts with the first frame of a pair. */
int acmStreamConvert(ACMSTREAM *has, ACMSTREAMHEADER *pash, uint32_t fdwConvert)
{
	if (!has) return MMSYSERR_INVALHANDLE;
	if (!pash || pash->cbStruct < sizeof *pash) return MMSYSERR_INVALPARAM;
	if (fdwConvert & ACM_STREAMCONVERTF_START) {
		gsm_destroy(has->codec);
		if (!(has->codec = new_codec())) return ACMERR_NOTPOSSIBLE;
	}
	uint32_t blocks = pash->cbSrcLength / PCM_BLOCK;
	if (blocks > pash->cbDstLength / GSM_BLOCK) blocks = pash->cbDstLength / GSM_BLOCK;
	gsm_signal frame[160];
	for (uint32_t i = 0; i < blocks; i++) {
		uint8_t *out = pash->pbDst + i * GSM_BLOCK;
		memcpy(frame, pash->pbSrc + i * PCM_BLOCK, sizeof frame);
		gsm_encode(has->codec, frame, out);
		memcpy(frame, pash->pbSrc + i * PCM_BLOCK + sizeof frame, sizeof frame);
		gsm_encode(has->codec, frame, out + 32);
	}
	pash->cbSrcLengthUsed = blocks * PCM_BLOCK;
	pash->cbDstLengthUsed = blocks * GSM_BLOCK;
	pash->fdwStatus |= ACMSTREAMHEADER_STATUSF_DONE;
	return MMSYSERR_NOERROR;
}

int acmStreamClose(ACMSTREAM *has, uint32_t fdwClose)
{
	(void)fdwClose;
	if (!has) return MMSYSERR_INVALHANDLE;
	gsm_destroy(has->codec);
	free(has);
	return MMSYSERR_NOERROR;
}

# Stands in for faster-whisper (WhisperModel.transcribe as DordaRia's transcription driver calls it): finds the
# voiced stretches of a 16-bit PCM WAV by their loudness and returns them as segments whose text says what they
# are (it recognises no words).
import array
import math
import sys
import wave
from collections import namedtuple

Segment = namedtuple("Segment", "id start end text")
TranscriptionInfo = namedtuple("TranscriptionInfo", "language language_probability duration")


class WhisperModel:
    def __init__(self, model_size_or_path, device="auto", compute_type="default", **kwargs):
        self.model = model_size_or_path
        self.device = device

    def transcribe(self, audio, beam_size=5, vad_filter=False, vad_parameters=None, **kwargs):
        gap = (vad_parameters or {}).get("min_silence_duration_ms", 2000) / 1000.0
        with wave.open(audio, "rb") as w:
            rate, channels = w.getframerate(), w.getnchannels()
            if w.getsampwidth() != 2:
                raise ValueError("expected 16-bit PCM audio")
            pcm = array.array("h", w.readframes(w.getnframes()))
        if sys.byteorder == "big":
            pcm.byteswap()
        step = max(1, rate // 50) * channels  # 20 ms frames
        levels = [math.sqrt(sum(x * x for x in pcm[i:i + step]) / max(1, len(pcm[i:i + step])))
                  for i in range(0, len(pcm), step)]
        duration = len(pcm) / channels / rate
        threshold = max(max(levels, default=0) * 0.1, 100.0)
        spans = []
        for k, level in enumerate(levels):
            t = k * 0.02
            if level < threshold:
                continue
            if spans and t - spans[-1][1] <= gap:
                spans[-1][1] = t + 0.02
                spans[-1][2] = max(spans[-1][2], level)
            else:
                spans.append([t, t + 0.02, level])
        spans = [s for s in spans if s[1] - s[0] >= 0.1]
        segments = (Segment(i, round(s, 2), round(min(e, duration), 2),
                            " [sound %d: %.1f s at %.0f dBFS]" % (i, e - s, 20 * math.log10(loud / 32768.0)))
                    for i, (s, e, loud) in enumerate(spans, 1))
        return segments, TranscriptionInfo("und", 0.0, duration)

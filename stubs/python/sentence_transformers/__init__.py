# Stands in for sentence-transformers (the SentenceTransformer class DordaRia's embedding driver uses): loads a
# model folder and encodes each text to a vector of hashed word and character-trigram features, normalised, so
# texts that share words score higher. Make a model folder it accepts with make_model_folder.py.
import hashlib
import json
import math
import os
import re
import struct

_PROMPTS = re.compile(r"task: [^|]*\| query: |title: none \| text: |title: | \| text: ")
_STOP = {"a", "an", "the", "of", "in", "at", "on", "with", "and", "for", "to", "from", "is", "by"}


class SentenceTransformer:
    def __init__(self, model_name_or_path, device=None, truncate_dim=None, **kwargs):
        # The folder's model.safetensors: 8-byte header size, JSON header, then the tensor bytes.
        with open(os.path.join(model_name_or_path, "model.safetensors"), "rb") as f:
            size = struct.unpack("<Q", f.read(8))[0]
            header = json.loads(f.read(size).decode("utf-8"))
            start, end = header["hidden_size"]["data_offsets"]
            f.seek(8 + size + start)
            hidden = struct.unpack("<i", f.read(end - start))[0]
        self.device = device or "cpu"
        self.dims = int(truncate_dim or hidden)

    def get_sentence_embedding_dimension(self):
        return self.dims

    def encode(self, sentences, batch_size=32, normalize_embeddings=False, **kwargs):
        one = isinstance(sentences, str)
        vecs = [self._vector(t) for t in ([sentences] if one else sentences)]
        return vecs[0] if one else vecs

    def _vector(self, text):
        v = [0.0] * self.dims
        for feature, weight in _features(text).items():
            h = hashlib.md5(feature.encode("utf-8")).digest()
            for j in range(4):  # four signed slots per feature, so one collision moves a score little
                v[int.from_bytes(h[2 * j:2 * j + 2], "little") % self.dims] += weight if h[8 + j] & 1 else -weight
        norm = math.sqrt(sum(x * x for x in v))
        return [x / norm for x in v] if norm else v


def _features(text):
    feats = {}
    for w in re.findall(r"[^\W_]+", _PROMPTS.sub(" ", text).lower()):
        if w in _STOP:
            continue
        # Words weigh most, numbers (sizes, dates) little; the trigrams of longer words match word forms.
        feats["w:" + w] = feats.get("w:" + w, 0.0) + (1.0 if w.isalpha() else 0.3)
        p = "#" + w + "#" if w.isalpha() and len(w) >= 4 else ""
        for i in range(len(p) - 2):
            feats["c:" + p[i:i + 3]] = feats.get("c:" + p[i:i + 3], 0.0) + 0.25
    return feats

# Makes a model folder the sentence_transformers stand-in accepts (model.safetensors holding the hidden size, and
# the modules.json that tells the embedding driver the folder is complete): python3 make_model_folder.py DIR
import json
import os
import struct
import sys

folder = sys.argv[1]
os.makedirs(folder, exist_ok=True)
header = json.dumps({"__metadata__": {"format": "pt"},
                     "hidden_size": {"dtype": "I32", "shape": [1], "data_offsets": [0, 4]}}).encode()
with open(os.path.join(folder, "model.safetensors"), "wb") as f:
    f.write(struct.pack("<Q", len(header)) + header + struct.pack("<i", 768))
with open(os.path.join(folder, "modules.json"), "w") as f:
    json.dump([{"idx": 0, "name": "0", "path": "", "type": "sentence_transformers.models.Transformer"}], f)

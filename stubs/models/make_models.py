#!/usr/bin/python3
"""Stands in for the AI models DordaRia opens with ONNX Runtime (U2-Net saliency, the RF-DETR and YOLO person
detectors, Real-ESRGAN x4, RIFE 4.26, LaMa, DeJPG SRFormer): writes tiny ONNX models with the same input and output
names and shapes, each computing its output from its input with plain operators. Run with Debian's python3 and
python3-onnx + python3-numpy:  /usr/bin/python3 stubs/models/make_models.py
"""
import os
import numpy as np
import onnx
from onnx import helper as h, TensorProto as T, numpy_helper as nh

OUT = os.path.dirname(os.path.abspath(__file__))
F = T.FLOAT


def const(name, arr):
    return nh.from_array(np.asarray(arr, dtype=np.float32), name)


def ints(name, arr):
    return nh.from_array(np.asarray(arr, dtype=np.int64), name)


def save(file, nodes, inputs, outputs, inits):
    g = h.make_graph(nodes, file, inputs, outputs, inits)
    m = h.make_model(g, opset_imports=[h.make_opsetid("", 13)], producer_name="dordaria-stand-in")
    m.ir_version = 7
    onnx.checker.check_model(m)
    onnx.save(m, os.path.join(OUT, file))


def luma(src, dst):
    """1x1 convolution RGB -> luminance."""
    return h.make_node("Conv", [src, "lumw"], [dst]), const("lumw", np.array([0.299, 0.587, 0.114]).reshape(1, 3, 1, 1))


def u2net():
    # saliency = local contrast: |luminance - its 15x15 average| (input ImageNet-scaled like U2-Net's), into 0..1
    n0, w = luma("input.1", "l")
    nodes = [n0,
             h.make_node("AveragePool", ["l"], ["b"], kernel_shape=[15, 15], pads=[7, 7, 7, 7], strides=[1, 1]),
             h.make_node("Sub", ["l", "b"], ["d"]), h.make_node("Abs", ["d"], ["a"]),
             h.make_node("Mul", ["a", "k"], ["s"]), h.make_node("Clip", ["s", "lo", "hi"], ["d0"])]
    save("u2net.onnx", nodes, [h.make_tensor_value_info("input.1", F, [1, 3, 320, 320])],
         [h.make_tensor_value_info("d0", F, [1, 1, 320, 320])], [w, const("k", 2.0 * 0.226), const("lo", 0.0), const("hi", 1.0)])


def cells_brightness(src, unit=1.0):
    """Luminance of 32x32 cells of a 320x320 frame, how much each stands out over the frame: [1,1,100] logits.
    unit = what one full brightness step measures in the model's input (1, or 1/0.226 after ImageNet scaling)."""
    n0, w = luma(src, "l")
    nodes = [n0,
             h.make_node("AveragePool", ["l"], ["c"], kernel_shape=[32, 32], strides=[32, 32]),
             h.make_node("ReduceMean", ["c"], ["m"], axes=[2, 3], keepdims=1),
             h.make_node("Sub", ["c", "m"], ["e"]), h.make_node("Sub", ["e", "t"], ["e2"]),
             h.make_node("Mul", ["e2", "g"], ["z"]),
             h.make_node("Reshape", ["z", "shp"], ["logit"])]
    return nodes, [w, const("t", 0.12 * unit), const("g", 25.0 / unit), ints("shp", [1, 1, 100])]


# box of each cell: centre of the cell, three cells wide and tall (pixels of the 320 input)
cx = (np.arange(100) % 10) * 32 + 16.0
cy = (np.arange(100) // 10) * 32 + 16.0


def yolo():
    # YOLOv8 layout: output0 [1, 4 + 80 classes, anchors]; class 0 (person) = the bright cells
    nodes, inits = cells_brightness("images")
    boxes = np.stack([cx, cy, np.full(100, 96.0), np.full(100, 96.0)]).reshape(1, 4, 100)
    nodes += [h.make_node("Sigmoid", ["logit"], ["p"]),
              h.make_node("Expand", ["zero", "rest"], ["others"]),
              h.make_node("Concat", ["boxes", "p", "others"], ["output0"], axis=1)]
    inits += [const("boxes", boxes), const("zero", 0.0), ints("rest", [1, 79, 100])]
    save("yolov8n.onnx", nodes, [h.make_tensor_value_info("images", F, [1, 3, 320, 320])],
         [h.make_tensor_value_info("output0", F, [1, 84, 100])], inits)


def rfdetr():
    # RF-DETR layout (input ImageNet-scaled): dets [1, queries, 4] (cx, cy, w, h in 0..1), labels [1, queries, 91] logits; class 1 = person
    nodes, inits = cells_brightness("input", 1 / 0.226)
    boxes = (np.stack([cx, cy, np.full(100, 96.0), np.full(100, 96.0)], axis=1) / 320.0).reshape(1, 100, 4)
    nodes += [h.make_node("Transpose", ["logit"], ["pl"], perm=[0, 2, 1]),
              h.make_node("Expand", ["neg", "one"], ["bg"]),
              h.make_node("Expand", ["neg", "rest"], ["others"]),
              h.make_node("Concat", ["bg", "pl", "others"], ["labels"], axis=2),
              h.make_node("Identity", ["boxes"], ["dets"])]
    inits += [const("boxes", boxes), const("neg", -10.0), ints("one", [1, 100, 1]), ints("rest", [1, 100, 89])]
    save("rf-detr.onnx", nodes, [h.make_tensor_value_info("input", F, [1, 3, 320, 320])],
         [h.make_tensor_value_info("dets", F, [1, 100, 4]), h.make_tensor_value_info("labels", F, [1, 100, 91])], inits)


def esrgan():
    # 4x upscale by repeating each pixel 4x4
    nodes = [h.make_node("Resize", ["input", "", "sc"], ["output"], mode="nearest")]
    save("realesrgan-x4plus.onnx", nodes, [h.make_tensor_value_info("input", F, [1, 3, "h", "w"])],
         [h.make_tensor_value_info("output", F, [1, 3, "H", "W"])], [const("sc", [1, 1, 4, 4])])


def rife():
    # the frame between two frames = their average (1x1 convolution over the 7 input planes)
    w = np.zeros((3, 7, 1, 1))
    for c in range(3):
        w[c, c] = w[c, 3 + c] = 0.5
    nodes = [h.make_node("Conv", ["input", "w"], ["output"])]
    save("rife-4.26.onnx", nodes, [h.make_tensor_value_info("input", F, [1, 7, "h", "w"])],
         [h.make_tensor_value_info("output", F, [1, 3, "h", "w"])], [const("w", w)])


def dejpg():
    # deblocking = a 3x3 Gaussian smoothing of each channel
    k = np.array([[1, 2, 1], [2, 4, 2], [1, 2, 1]]) / 16.0
    nodes = [h.make_node("Conv", ["input", "k"], ["output"], group=3, pads=[1, 1, 1, 1])]
    save("dejpg-srformer.onnx", nodes, [h.make_tensor_value_info("input", F, [1, 3, "h", "w"])],
         [h.make_tensor_value_info("output", F, [1, 3, "h", "w"])], [const("k", np.tile(k, (3, 1, 1, 1)))])


def lama():
    # masked pixels get the average of the unmasked pixels around them (8x8 blocks, 9x9 blocks wide, or the frame's
    # unmasked average where none is near); output in 0..255 like LaMa
    nodes = [h.make_node("Sub", ["one", "mask"], ["keep"]),
             h.make_node("Mul", ["image", "keep"], ["kept"])]
    for src in ("kept", "keep"):
        nodes += [h.make_node("AveragePool", [src], [src + "8"], kernel_shape=[8, 8], strides=[8, 8]),
                  h.make_node("AveragePool", [src + "8"], [src + "9"], kernel_shape=[9, 9], pads=[4, 4, 4, 4],
                              count_include_pad=1),
                  h.make_node("Resize", [src + "9", "", "up"], [src + "u"], mode="linear"),
                  h.make_node("ReduceMean", [src], [src + "g"], axes=[2, 3], keepdims=1)]
    nodes += [h.make_node("Add", ["keepg", "eps"], ["kg"]), h.make_node("Div", ["keptg", "kg"], ["gm"]),
              h.make_node("Mul", ["gm", "eps"], ["gme"]), h.make_node("Add", ["keptu", "gme"], ["num"]),
              h.make_node("Add", ["keepu", "eps"], ["den"]), h.make_node("Div", ["num", "den"], ["fill"]),
              h.make_node("Mul", ["fill", "mask"], ["fm"]), h.make_node("Add", ["kept", "fm"], ["img"]),
              h.make_node("Mul", ["img", "s255"], ["output"])]
    save("lama.onnx", nodes, [h.make_tensor_value_info("image", F, [1, 3, 512, 512]),
                              h.make_tensor_value_info("mask", F, [1, 1, 512, 512])],
         [h.make_tensor_value_info("output", F, [1, 3, 512, 512])],
         [const("one", 1.0), const("eps", 1e-3), const("s255", 255.0), const("up", [1, 1, 8, 8])])


for make in (u2net, yolo, rfdetr, esrgan, rife, dejpg, lama):
    make()
print("models written to", OUT)

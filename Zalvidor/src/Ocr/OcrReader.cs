/*
 * Turns an RGBA image into text lines with three model stages. Detection runs over tiles of a
 * shrunk copy; orientation classifies boxes in batches of 16 and flips confident ones; recognition
 * runs one model, or two for Arabic. Models and dictionaries are read from the folder on first use
 * and cached. One lock serializes Read over the shared cache. For Arabic, each line takes the
 * Arabic model's reading when that reading is more confident or is Arabic and clearly longer.
 */
using System.Linq;
namespace Zalvidor.Ocr;

/// <summary>End to end ocr: detect, orient, recognize. Owns the models and their threads.</summary>
public sealed class OcrReader : IDisposable {
    public delegate void Progress(string stage, int done, int total);

    private readonly string folder;
    private readonly Ort ort;
    private readonly Dictionary<string, Ort.Session> sessions = [];
    private readonly Dictionary<string, string[]> dicts = [];
    /// <summary>
    /// Each session loaded by Session gets this intra-op thread count, capped at 8.
    /// </summary>
    private readonly int threads = Math.Min(8, Environment.ProcessorCount);
    private readonly Lock gate = new();

    public OcrReader(string folder, Ort ort) { this.folder = folder; this.ort = ort; }

    /// <summary>
    /// A model found in the cache is returned as is; otherwise it is loaded from name.onnx and
    /// cached, and a missing file throws.
    /// </summary>
    private Ort.Session Session(string name) => sessions.TryGetValue(name, out Ort.Session? s) ? s
        : File.Exists(Path.Combine(folder, name + ".onnx"))
            ? sessions[name] = ort.Load(File.ReadAllBytes(Path.Combine(folder, name + ".onnx")), threads)
            : throw new InvalidOperationException("OCR model " + name + " is missing");

    /// <summary>
    /// Lines are split on '\n' with a trailing '\r' trimmed, so CRLF files give the same alphabet,
    /// whose line order CtcDecode indexes.
    /// </summary>
    private string[] Dict(string name) => dicts.TryGetValue(name, out string[]? d) ? d
        : dicts[name] = [.. File.ReadAllText(Path.Combine(folder, name + ".txt")).Split('\n').Select(l => l.TrimEnd('\r'))];

    private (float[] Data, long[] Dims) Run(string name, float[] data, long[] dims, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        return Session(name).Run(data, dims);
    }

    /// <summary>
    /// Tile probabilities are stitched into one map over the shrunk image, and the boxes found in
    /// it are scaled back by f; with f = 2, a box centred at (50,30) of size 40x10 becomes (100,60)
    /// of size 80x20.
    /// </summary>
    private List<RBox> Detect(Rgba img, int f, Progress? progress, CancellationToken ct) {
        Rgba small = OcrPipeline.Shrink(img, f);
        List<(int x0, int y0, int x1, int y1)> tiles = OcrPipeline.TilesOf(small.Width, small.Height);
        float[] map = new float[small.Width * small.Height];
        for (int k = 0; k < tiles.Count; k++) {
            progress?.Invoke("detect", k, tiles.Count);
            (float[] input, int w, int h) = OcrPipeline.DetInput(small, tiles[k]);
            float[] probs = Run("det", input, [1, 3, h, w], ct).Data;
            OcrPipeline.StitchTile(map, small.Width, small.Height, probs, w, tiles[k]);
        }
        return [.. OcrPipeline.BoxesFromMap(map, small.Width, small.Width, small.Height, 0)
            .Select(b => b with { Cx = b.Cx * f, Cy = b.Cy * f, W = b.W * f, H = b.H * f })];
    }

    private List<RBox> Orient(List<RBox> boxes, Rgba img, CancellationToken ct) {
        List<RBox> res = [.. boxes];
        for (int b = 0; b < res.Count; b += 16) {
            List<RBox> batch = [.. res.Skip(b).Take(16)];
            // The layout is one 3x80x160 block per box, so box i starts at i*3*80*160.
            float[] input = new float[batch.Count * 3 * 80 * 160];
            for (int i = 0; i < batch.Count; i++) OcrPipeline.SampleBox(img, batch[i], 160, 80, OcrPipeline.OriNorm, input, i * 3 * 80 * 160, 160);
            float[] v = Run("ori", input, [batch.Count, 3, 80, 160], ct).Data;
            // Each box has two scores, and it is flipped only when the second beats the first and
            // exceeds 0.9.
            for (int i = 0; i < batch.Count; i++) if (v[i * 2 + 1] > v[i * 2] && v[i * 2 + 1] > 0.9) res[b + i] = OcrPipeline.FlipBox(batch[i]);
        }
        return res;
    }

    private (string Text, double Conf, double[] Marks)[] Recognize(List<RBox> boxes, Rgba img, string name, int done, int total, Progress? progress, CancellationToken ct) {
        // The model is loaded before its dictionary is read, so a missing model is reported as such.
        Session(name);
        string[] alphabet = Dict(name);
        // Sorting by sampled width lets similar lines share a batch; results go back by the
        // original index i, so the output keeps the box order.
        List<(int i, int w)> order = [.. boxes.Select((b, i) => (i, w: OcrPipeline.RecWidth(b))).OrderBy(x => x.w)];
        (string, double, double[])[] outp = new (string, double, double[])[boxes.Count];
        for (int k = 0; k < order.Count; ) {
            // a batch holds at most 8 lines whose widths stay within 1.5 times its narrowest line
            int e = k + 1; while (e < order.Count && e - k < 8 && order[e].w <= order[k].w * 1.5) e++;
            List<(int i, int w)> group = [.. order.Skip(k).Take(e - k)];
            // The group is sorted ascending, so its last width is the widest; each line is sampled
            // at its own width inside a row stride of W.
            int W = group[^1].w;
            float[] input = new float[group.Count * 3 * 48 * W];
            for (int i = 0; i < group.Count; i++) OcrPipeline.SampleBox(img, boxes[group[i].i], group[i].w, 48, OcrPipeline.RecNorm, input, i * 3 * 48 * W, W);
            (float[] v, long[] d) = Run(name, input, [group.Count, 3, 48, W], ct);
            // The output is batch x T time steps x A classes, and line i reads the slice starting
            // at i*T*A.
            int T = (int)d[1], A = (int)d[2];
            for (int i = 0; i < group.Count; i++) {
                (string text, double c, double[] m) = OcrPipeline.CtcDecode(v.AsSpan(i * T * A, T * A), T, A, alphabet);
                // the mark track is resampled so it follows the characters whether or not the batch widened them
                outp[group[i].i] = (text, c, [.. m.Select(a => Math.Min(1, a * W / group[i].w))]);
            }
            k = e;
            // done offsets this pass, so a second pass continues the count after the first pass's
            // boxes.
            progress?.Invoke("read", done + k, total);
        }
        return outp;
    }

    public List<OcrLine> Read(Rgba image, OcrLang lang, int shrink, Progress? progress = null, CancellationToken ct = default) {
        using var _ = gate.EnterScope(); // the sessions are not reentrant and the reader is shared
        List<OcrLine> lines = [];
        List<RBox> boxes = Orient(Detect(image, shrink, progress, ct), image, ct);
        string[] recs = lang == OcrLang.Arabic ? ["rec-en", "rec-ar"] : ["rec-en"];
        // For 10 boxes in Arabic, total is 20, and the rec-ar pass reports from 10.
        int total = boxes.Count * recs.Length;
        var pass = recs.Select((name, k) => Recognize(boxes, image, name, k * boxes.Count, total, progress, ct)).ToList();
        for (int i = 0; i < boxes.Count; i++) {
            (string Text, double Conf, double[] Marks) best = pass[0][i];
            if (pass.Count > 1) {
                (string t, double c, double[]? m) = pass[1][i];
                // A code point with no mark left gets 0.5.
                List<(string Char, double P)> kept = [.. OcrPipeline.CodePoints(t).Select((ch, k) => (ch, p: k < m.Length ? m[k] : 0.5))];
                List<(string Char, double P)> inRun = OcrPipeline.ArabicOrderOf(kept, x => x.Char);
                (string Text, double Confidence, double[] Marks) asm = (string.Concat(inRun.Select(x => x.Char)), c, [.. inRun.Select(x => x.P)]);
                // An English "abc" at 0.7 loses to a five-character Arabic reading at 0.65, since
                // 0.65 >= 0.6 and 5 > 3.6.
                if ((OcrPipeline.HasArabic(asm.Text) && asm.Confidence >= 0.6 && asm.Text.Length > best.Text.Length * 1.2) || asm.Confidence > best.Conf + 0.05) best = asm;
            }
            // Empty or low-confidence lines are dropped, so the result can be shorter than boxes
            // and is not index-aligned with it.
            if (best.Text.Length > 0 && best.Conf >= 0.5) lines.Add(new OcrLine(best.Text, best.Conf, OcrPipeline.QuadOf(boxes[i]), best.Marks));
        }
        return lines;
    }

    public void Dispose() {
        // Only the cached sessions are released; the Ort passed in stays with its owner.
        foreach (Ort.Session s in sessions.Values) s.Dispose();
        sessions.Clear();
    }
}

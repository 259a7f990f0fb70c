/*
 * Turns the shown document into something a printer can take. It does this either by rendering
 * each page to a picture and packing the pictures into a new PDF, or by producing a flattened or
 * extracted PDF directly. SavedCopy saves the open document, with or without its visible markups,
 * and reopens the result as a separate engine document. BuildFlatPictures renders pages from that
 * copy and closes it when done. PrintPdf and PrintOn get a Win32 device context, hand the PDF to a
 * job on its own STA thread, and delete the context once the job reports its page count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    /// <summary>
    /// Builds a PDF with one picture per requested page. With no paper size, each picture keeps the
    /// page's own proportions; when both w and h are given, each page is centred on a canvas of
    /// that size.
    /// </summary>
    private async Task<byte[]> BuildFlatPictures(bool withMarkups, IReadOnlyList<int> pages, double? w, double? h)
    {
        Hint("Preparing to print…");
        // The reopened copy gets its own DocId, which the outer finally closes.
        OpenResult flat = await SavedCopy(withMarkups);
        List<PictureSource> images = new();
        try
        {
            for (int index = 0; index < pages.Count; index++)
            {
                int number = pages[index];
                Hint($"Preparing to print: page {number + 1} ({index + 1} of {pages.Count})…");
                PageInfo size = flat.Pages[number];
                // The second term of Math.Min caps the page's longest side at 5000 after scaling,
                // so very large pages do not produce huge bitmaps.
                double scale = Math.Min(2.0833333333333335 * size.UserUnit, 5000 / Math.Max(size.Width, size.Height));
                Bitmap image = await DrawPage(flat.DocId, number, scale);
                try
                {
                    if (w is not { } presetWidth || h is not { } presetHeight)
                    {
                        byte[] jpeg = await Task.Run(() =>
                        {
                            using MemoryStream?           encoded = new MemoryStream();
                            // Draws the rendered page over a white rectangle of the same pixel
                            // size, so any transparent areas come out white once encoded.
                            RenderTargetBitmap? flattenBitmap = new RenderTargetBitmap(new PixelSize(image.PixelSize.Width, image.PixelSize.Height), image.Dpi);
                            using (var                    dc      = flattenBitmap.CreateDrawingContext())
                            {
                                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, flattenBitmap.Size.Width, flattenBitmap.Size.Height));
                                dc.DrawImage(image, new Rect(0, 0, image.Size.Width, image.Size.Height));
                            }

                            flattenBitmap.Save(encoded);
                            return encoded.ToArray();
                        });
                        // The last value converts the render scale back through the page's
                        // UserUnit.
                        images.Add(new PictureSource(false, jpeg, scale * 72.0 / size.UserUnit));
                    }
                    else
                    {
                        // A paper size is given: fit the page on it, turned when its orientation differs from the paper's.
                        bool   rotate = (size.Width > size.Height) != (presetWidth > presetHeight);
                        // Example: a 612×792 portrait page on a 1123×794 landscape paper gives
                        // rotate = true, mediaW = 792 and mediaH = 612.
                        double mediaW = rotate ? size.Height : size.Width, mediaH = rotate ? size.Width : size.Height;
                        // Continuing the example: min(1123/792, 794/612) ≈ min(1.418, 1.297) =
                        // 1.297. outW ≈ 794, outH ≈ 1027.6, offsetX ≈ 47.7 and offsetY = 0.
                        double drawScale = Math.Min(presetWidth / mediaW, presetHeight / mediaH);
                        double outW = size.Width * drawScale, outH = size.Height * drawScale; // drawn picture
                        double offsetX = (presetWidth - mediaW * drawScale) / 2, offsetY = (presetHeight - mediaH * drawScale) / 2; // border space
                        // Paper sizes are in 96-per-inch units and the canvas is 150 per inch, so
                        // 1123 becomes 1755 pixels. Max(1, …) keeps the canvas at least one pixel.
                        PixelSize paper = new PixelSize(Math.Max(1, (int)Math.Round(presetWidth * 150 / 96)), Math.Max(1, (int)Math.Round(presetHeight * 150 / 96)));

                        using RenderTargetBitmap canvas = new RenderTargetBitmap(paper, new Vector(150, 150));
                        using (DrawingContext drawing = canvas.CreateDrawingContext(true))
                        {
                            drawing.DrawRectangle(Brushes.White, null, new Rect(0, 0, presetWidth, presetHeight));
                            // Rotating a quarter turn maps (x, y) to (−y, x). Shifting by offsetX
                            // + outH then moves the turned picture back into the range
                            // offsetX…offsetX + outH.
                            Matrix turn = rotate ? Matrix.CreateRotation(Math.PI / 2) * Matrix.CreateTranslation(offsetX + outH, offsetY) : Matrix.CreateTranslation(offsetX, offsetY);
                            using (drawing.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality }))
                            using (drawing.PushTransform(turn)) drawing.DrawImage(image, new Rect(0, 0, outW, outH));
                        }

                        // The last value is the canvas pixels per paper unit times 96, e.g. 1755 ×
                        // 96 / 1123 ≈ 150.
                        images.Add(new PictureSource(false, Encode(canvas, true), paper.Width * 96 / (double)presetWidth));
                    }
                }
                finally
                {
                    // Each page bitmap is disposed as soon as its picture is encoded, so only one
                    // full page render is held at a time.
                    image.Dispose();
                }
            }
        }
        finally
        {
            // Runs even when rendering fails, so the temporary copy is closed and the status hint
            // is reset.
            engine.Close(flat.DocId);
            Hint("Ready");
        }

        return await engine.PicturesPdf(images);
    }

    private async Task<string> PrintPdf(byte[] pdf, string title)
    {
        IPlatformHandle? platform   = TryGetPlatformHandle();
        nint             owner      = platform?.Handle ?? 0;
        // Page ranges, selection and print-to-file are hidden, so the dialog only chooses the
        // printer and the copy count.
        Win.PRINTDLGW    settings = new() { lStructSize = (uint)Marshal.SizeOf<Win.PRINTDLGW>(), hwndOwner = owner, Flags = Win.PD_RETURNDC | Win.PD_USEDEVMODECOPIESANDCOLLATE | Win.PD_HIDEPRINTTOFILE | Win.PD_NOSELECTION | Win.PD_NOPAGENUMS, nCopies = 1, nMinPage = 1, nMaxPage = 1 };
        bool             confirmed  = Win.PrintDlgW(ref settings);
        // Only the device context is used later. The global handles the dialog allocated are freed
        // at once, whether or not the user confirmed.
        if (settings.hDevMode != 0) Win.GlobalFree(settings.hDevMode);
        if (settings.hDevNames != 0) Win.GlobalFree(settings.hDevNames);
        if (!confirmed || settings.hDC == 0)
        {
            uint cancelled = Win.CommDlgExtendedError();
            // CommDlgExtendedError returns 0 when the user simply closed the dialog; any other
            // code is shown in hex.
            return cancelled == 0 ? "Print cancelled" : $"The print dialog could not be shown (error {cancelled:X})";
        }

        nint              device = settings.hDC;
        // Ensures at least one copy even if the dialog reports zero.
        int               copies = Math.Max(1, (int)settings.nCopies);
        Progress<string>  feed   = new Progress<string>(Hint);
        try
        {
            // RunContinuationsAsynchronously keeps the code after the await off the print thread
            // when the job completes the task.
            TaskCompletionSource<int> done = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            Thread printing = new Thread(new PrintJob { dc = device, pdf = pdf, title = title, copies = copies, progress = feed, done = done }.Run) { IsBackground = true, Name = "print" };
            printing.SetApartmentState(ApartmentState.STA);
            printing.Start();
            int sent = await done.Task;
            return $"Sent {sent} page(s) to the printer";
        }
        finally
        {
            // Deleted only after the job has finished with the context, or after it failed.
            Win.DeleteDC(device);
            Hint("Ready");
        }
    }
    private async Task<string> PrintOn(string output, bool withMarkups, IReadOnlyList<int>? pages, string printer)
    {
        SaveRequest plan = SaveRequestOf(shown!);
        // Only visible markups are kept; without markups the list is emptied so none are written.
        plan.Markups = withMarkups ? plan.Markups.Where(store.IsVisible).ToList() : new List<Markup>();
        if (withMarkups) plan.Fonts = UsedFonts(out _);
        byte[] pdf;
        if (withMarkups) pdf = await engine.Flatten(shown!.Result.DocId, plan, pages, true);
        else pdf            = await engine.Extract(shown!.Result.DocId, plan, pages);
        // Opens a context for the named printer through the WINSPOOL driver. A zero handle means
        // the name was not found, and the method returns early without starting a job.
        nint             device = Win.CreateDCW("WINSPOOL", printer, null, 0);
        if (device == 0) return $"no printer {printer}";
        try
        {
            TaskCompletionSource<int> done = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The job receives the window itself and an output path as well as the PDF.
            Thread                    printing = new Thread(new PrintToFileJob { dc = device, pdf = pdf, owner = this, output = output, done = done }.Run)
            { IsBackground = true };
            printing.SetApartmentState(ApartmentState.STA);
            printing.Start();
            int count = await done.Task;
            return $"printed {count} page(s)";
        }
        finally { Win.DeleteDC(device); }
    }
    private async Task<OpenResult> SavedCopy(bool withMarkups)
    {
        // Requires a document to be shown. The saved bytes are opened as a new document, which the
        // caller must close.
        DocTab       doc  = shown!;
        SaveRequest? plan = SaveRequestOf(doc);
        plan.Markups = withMarkups ? plan.Markups.Where(store.IsVisible).ToList() : new List<Markup>();
        if (withMarkups) plan.Fonts = UsedFonts(out _);
        OpenResult saved = await engine.Open(await engine.Save(doc.Result!.DocId, plan), false, false);
        return saved;
    }
}

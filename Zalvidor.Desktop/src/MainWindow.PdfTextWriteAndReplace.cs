/*
 * Lets the user retype text that is already in a PDF page, writing it into the page's own content
 * where the fonts allow and otherwise hiding it under a white text box. OpenPdfTextEditor shows an
 * input over the chosen runs and records them in pdfTextEditing. ClosePdfTextEditor queues
 * FinishPdfTextEditor on pdfTextWrites, which routes to WritePdfLines or WritePdfText. Those write
 * through ApplyTextEdits to the engine, or fall back to CoverText and ReplaceArea.
 * ReplaceSelection uses the same ReplaceArea for text chosen with the selection tool.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Zalvidor.Engine;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Fonts;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow:Window {
/// <summary>
/// Requires at least one run, and all runs must be on the given page; the union of their boxes is
/// what gets outlined and measured.
/// </summary>
void OpenPdfTextEditor(int page,List<PdfTextRun> lines){
 var info=lines[0].Info;var multi=lines.Count>1;
 pdfTextEditing=(page,lines);
 var area=new[]{lines.Min(l=>l.Info.Box[0]),lines.Min(l=>l.Info.Box[1]),lines.Max(l=>l.Info.Box[2]),lines.Max(l=>l.Info.Box[3])};
 var r=OnLayer(page,area,0,0);
 Place(pdfTextTarget,new Rect(r.X-2,r.Y-2,r.Width+4,r.Height+4));
 pdfTextTarget.IsVisible=true;
 var pv=viewer.Pages[page];
 var mid=new Pt((info.Box[0]+info.Box[2])/2,(info.Box[1]+info.Box[3])/2);
 var a1=viewer.ToViewport(pv,mid);
 var a2=viewer.ToViewport(pv,new Pt(mid.X+Math.Cos(info.Angle),mid.Y+Math.Sin(info.Angle)));
 // The text counts as horizontal when a unit step along its angle maps to a screen vector pointing
 // right whose vertical part is under 30% of its horizontal part. Horizontal text is overlaid in
 // place; other text gets its input to the right, centred on the target.
 var horiz=Math.Abs(a2.Y-a1.Y)<.3*Math.Abs(a2.X-a1.X)&&a2.X>a1.X;
 var size=Math.Max(12,info.Size*viewer.Zoom*.9);
 // Width is at least 60, and at least the longest line plus two characters at 0.6 of the font size
 // each. For example, size 12 with 18 characters gives (18+2)*12*0.6 = 144.
 var w=Math.Max(Math.Max(horiz?r.Width+6:0,60),(lines.Max(l=>l.Info.Text.Length)+2)*size*.6);
 // Multi-line inputs allow 1.36 line heights per run plus 8; a single line gets 1.5 times the
 // size.
 var h=Math.Max(horiz?r.Height+6:0,multi?size*1.36*lines.Count+8:size*1.5);
 Place(pdfTextInput,horiz?new Rect(r.X-3,r.Y-3,w,h):new Rect(r.Right+8,(r.Top+r.Bottom)/2-h/2,w,h));
 pdfTextInput.FontSize=size;
 pdfTextInput.AcceptsReturn=multi;
 pdfTextInput.VerticalContentAlignment=multi?VerticalAlignment.Top:VerticalAlignment.Center;
 pdfTextInput.Tip(multi?"Ctrl+Enter applies the change to the PDF · Esc cancels":"Enter applies the change to the PDF · Esc cancels");
 pdfTextInput.Text=string.Join("\n",lines.Select(l=>l.Info.Text));
 pdfTextInput.IsVisible=true;pdfTextInput.Focus();pdfTextInput.SelectAll();
 Notice(multi? $"Editing {lines.Count} lines of the PDF's text (keep a line each) · Ctrl+Enter applies, Esc cancels": info.Whole?"Editing the PDF's text · Enter applies, Esc cancels":"Editing only \""+info.Text+"\" (part of a longer line of text) · Enter applies, Esc cancels");
}

/// Close (or commit and close) the location editor; the result is available on LastTextOutcome once written.
public Task ClosePdfTextEditor(bool commit){
 // With nothing open, this returns the pending write chain so callers can still await earlier
 // writes.
 if(pdfTextEditing is not {} cur)return pdfTextWrites;
 var (page,lines)=cur;
 // State is cleared and the text captured before queueing, so a second close finds nothing to do.
 pdfTextEditing=null;pdfTextInput.IsVisible=pdfTextTarget.IsVisible=false;var value=pdfTextInput.Text??"";
 // Each write starts only after the previous one finishes, and runs on the UI context.
 // FromCurrentSynchronizationContext throws if the caller has no synchronization context. Unwrap
 // makes the returned task finish when the write itself ends.
 pdfTextWrites=pdfTextWrites.ContinueWith(_=>FinishPdfTextEditor(page,lines,value,commit),TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
 return pdfTextWrites;
}

public enum TextOutcome{Edited,Covered,Unchanged,Failed}
/// Outcome of the last PDF text change: Edited (changed in the saved PDF), Covered (painted over by a deleted text box), Unchanged or Failed.
public TextOutcome LastTextOutcome{get;private set;}
/// <summary>
/// Any exception becomes Failed here, so the pdfTextWrites chain keeps going for later edits.
/// </summary>
async Task FinishPdfTextEditor(int page,List<PdfTextRun> lines,string value,bool commit){
 try{
  LastTextOutcome=lines.Count>1?await WritePdfLines(page,lines,value,commit):await WritePdfText(page,lines[0],value,commit);
 }catch(Exception ex){Notice("The text could not be changed: "+ex.Message);LastTextOutcome=TextOutcome.Failed;}
}
async Task<TextOutcome> WritePdfLines(int page,List<PdfTextRun> lines,string value,bool commit){
 // Line endings are normalized first, so a CRLF paste of the same text compares equal and splits
 // one part per line.
 value=value.Replace("\r\n","\n").Replace('\r','\n');
 if(!commit||page>=store.Pages.Count||value==string.Join("\n",lines.Select(l=>l.Info.Text)))return TextOutcome.Unchanged;
 var parts=value.Split('\n');
 if(value.Trim().Length==0){Notice("The PDF's text cannot be emptied in place: select it and use Replace to cover it");return TextOutcome.Failed;}
 // Lines are edited one for one. A different count, or any blank line, covers the whole block with
 // one text box instead.
 if(parts.Length!=lines.Count||parts.Any(p=>p.Trim().Length==0)){
  var why=$"The text had {lines.Count} lines and now has {parts.Count(p=>p.Trim().Length>0)}: lines are changed in place one for one.";
  // Text is treated as rotated when |sin| exceeds 0.01 or cos is negative; that includes
  // upside-down text.
  if(lines.Any(l=>Math.Abs(Math.Sin(l.Info.Angle))>.01||Math.Cos(l.Info.Angle)<0)){Notice(why+" Nothing was changed (rotated text cannot be covered by a text box yet)");return TextOutcome.Failed;}
  var i=lines[0].Info;
  ReplaceArea(page,[new Pt(lines.Min(l=>l.Info.Box[0]),lines.Min(l=>l.Info.Box[1])),new Pt(lines.Max(l=>l.Info.Box[2]),lines.Max(l=>l.Info.Box[3]))],value,i.Size,true,i.Color);
  Notice(why+" They are covered by a text box instead, and removed on save");
  return TextOutcome.Covered;
 }
 int edited=0,covered=0,failed=0;
 await store.Batch(async()=>{
  // Only changed lines are written, each quietly, so one summary notice replaces per-line
  // messages.
  for(int k=0;k<lines.Count;k++)if(parts[k]!=lines[k].Info.Text){
   TextOutcome r;try{r=await WritePdfText(page,lines[k],parts[k],true,true);}catch{r=TextOutcome.Failed;}
   if(r==TextOutcome.Edited)edited++;else if(r==TextOutcome.Covered)covered++;else if(r==TextOutcome.Failed)failed++;
  }
  return 0;
 });
 Notice(string.Join(" · ",new[]{edited>0?Lines(edited)+" changed in the PDF":"",covered>0?Lines(covered)+" covered by a text box instead (the font cannot write the new text)":"",failed>0?Lines(failed)+" could not be changed":""}.Where(x=>x.Length>0))+(edited+covered>0?" (Ctrl+Z undoes it)":""));
 // Edited wins over Covered, which wins over Failed. For example, two lines edited and one failed
 // report Edited.
 return(edited>0?TextOutcome.Edited:covered>0?TextOutcome.Covered:failed>0?TextOutcome.Failed:TextOutcome.Unchanged);
}
/// <summary>
/// The steps are tried in order: the run's own installed font, then the PDF font's existing glyphs,
/// then an installed match for the PDF font. Each failure falls back to covering the text through
/// Bad.
/// </summary>
async Task<TextOutcome> WritePdfText(int page,PdfTextRun run,string value,bool commit,bool quiet=false){
 var (info,inst,line)=run;
 if(!commit||page>=store.Pages.Count||value==info.Text)return TextOutcome.Unchanged;
 if(value.Trim().Length==0){if(!quiet)Notice("The PDF's text cannot be emptied in place: select it and use Replace to cover it");return TextOutcome.Failed;}
 var pr=store.Pages[page];
 // A run that already carries an installed font (name, bytes) is written with that font, after
 // checking it has every character.
 if(inst is {} own){
  var fit=await engine.MissingInFont(pr.Src,pr.Index,own.Item1,own.Item2,value);
  if(fit.Missing.Length>0)return Bad($"{File(own.Item1)} has no \"{string.Join("\", \"",Chars(fit.Missing))}\".");
  editFontBytes[own.Item1]=own.Item2;
  var p=await Apply(own.Item1,new(){[own.Item1]=own.Item2});
  if(p!=null)return Bad("It could not be changed in the PDF: "+p+".");
  if(!quiet)Notice("Changed in the PDF: the line uses "+File(own.Item1)+" from this computer (embedded on save; Ctrl+Z undoes it)");
  return TextOutcome.Edited;
 }
 // These characters are taken as already writable, so the engine is asked only about new ones. For
 // example, changing "cat" to "cart" asks only about "r".
 var known=new HashSet<string>(Chars(info.Glyphs).Concat(Chars(info.Original)).Concat(Chars(line.Original)).Concat(Chars(info.Text))){" "};
 var missing=string.Concat(Chars(value).Distinct().Where(c=>!known.Contains(c)));
 var check=missing.Length==0?null:await engine.MissingGlyphs(pr.Src,pr.Index,info.Obj,missing);
 if(check!=null&&check.Missing!=null&&check.Missing.Length>0){
  var bad=string.Join("\", \"",Chars(check.Missing));
  FontLook.List();
  (string File,byte[] Bytes,bool Locked)?found=info.Whole&&check.Font.Length>0?InstalledFonts.ForPdfFont(check.Font):null;
  var refused=found is {Locked:true}?found.Value.File:null;
  (string File,byte[] Bytes)?offered=found is {Bytes:{} b}?(found.Value.File,b):null;
  var fit=offered is {} o?await engine.MissingInFont(pr.Src,pr.Index,o.File,o.Bytes,value):null;
  // The substitute is used only if it has every character of the new text. If the write fails, the
  // text is covered instead.
  if(offered is {} inst2&&fit!=null&&fit.Missing is {Length:0}){
   editFontBytes[inst2.File]=inst2.Bytes;
   if(await Apply(inst2.File,new(){[inst2.File]=inst2.Bytes})==null){
    if(!quiet)Notice($"The PDF's {check.Font} has no \"{bad}\": the text uses {File(inst2.File)} from this computer (embedded on save)");
    return TextOutcome.Edited;
   }
  }
  return Bad($"The font {(check.Font.Length>0?check.Font:"of this text")} has no \"{bad}\"{(offered is {} t?" (nor has "+File(t.File)+")":refused!=null?" (the installed "+File(refused)+" does not allow embedding)":info.Whole?" and is not installed here":"")}.");
 }
 // With no missing glyphs, the edit is written in the PDF's own font.
 var problem=await Apply(null,null);
 if(problem!=null)return Bad("It could not be changed in the PDF: "+problem+".");
 if(!quiet)Notice("Changed in the PDF (only this text's bytes were replaced; Ctrl+Z undoes it)");
 return TextOutcome.Edited;
 // The name of the installed font a PostScript name stands for.
 static string File(string ps)=>InstalledFonts.NameOf(ps);
 // Bad covers the text when it can; it returns Failed only for rotated text.
 TextOutcome Bad(string why){
  return CoverText(page,info,value,why,quiet)?TextOutcome.Covered:TextOutcome.Failed;
 }
 async Task<string?> Apply(string? font,Dictionary<string,byte[]>? fonts){
  return await ApplyTextEdit(new TextEditRef(pr.Src,pr.Index,info.Op,info.From,info.To,value,font),info.Text,fonts);
 }
}
/// <summary>
/// Splits a string into code points, keeping a surrogate pair together. For example, "a😀" yields
/// "a" and then the two-char emoji. A trailing lone high surrogate is yielded by itself.
/// </summary>
static IEnumerable<string> Chars(string s){
 for(int i=0;i<s.Length;i++){var take=char.IsHighSurrogate(s[i])&&i+1<s.Length?s.Substring(i,2):s[i].ToString();i+=take.Length-1;yield return take;}
}
bool CoverText(int page,TextObjectInfo info,string value,string why, bool quiet=false){
 if(Math.Abs(Math.Sin(info.Angle))>.01||Math.Cos(info.Angle)<0){if(!quiet)Notice(why+" Nothing was changed (rotated text cannot be covered by a text box yet)");return false;}
 ReplaceArea(page,[new Pt(info.Box[0],info.Box[1]),new Pt(info.Box[2],info.Box[3])],value,info.Size,true,info.Color);
 if(!quiet)Notice(why+" It is covered by a text box instead, and removed on save");
 return true;
}

/// Cover an area of a page with a white text box containing `text`; `remove` also marks the area for removal from the saved pdf. Shared by the Replace-text-here action and the Replace dialog.
public void ReplaceArea(int page,IReadOnlyList<Pt> area,string text,double fontSize,bool remove,string? color=null){
 var b=Model.Markups.Bbox(area);var lines=text.Split('\n');
 // The box grows to fit the text, at 0.55 of the font size per character plus 8. For example, 11
 // characters at size 12 need 80.6, so a 100-wide area stays 100. Height allows 1.15 of the size
 // per line plus 6.
 var h=Math.Max(b.X1-b.X0,lines.Max(l=>l.Length)*fontSize*.55+8);
 var v=Math.Max(b.Y1-b.Y0,lines.Length*fontSize*1.15+6);
 var s=tools.Styles[MarkupType.Text].Clone();s.Fill="#ffffff";s.Opacity=1;s.FontSize=fontSize;s.Border=false;
 if(color!=null){s.TextColor=color;s.Stroke=color;}
 var now=Iso.Now();
 // The box keeps the area's X0 and Y1 edges and extends from there by the computed size. The
 // redaction covers only the original area.
 store.Add(new Markup{Id=Model.Markups.NewId(),Page=page,Type=MarkupType.Text,Points=[new(b.X0,b.Y1-v),new(b.X0+h,b.Y1)],Style=s,Text=text,Comment="",Subject=Model.Markups.DefaultSubject(MarkupType.Text),Author=Author,Created=now,Modified=now,Redact=remove?[new(b.X0,b.Y0),new(b.X1,b.Y1)]:null});
}

void ReplaceSelection(){
 var sel=Selection();if(sel==null||sel.Value.Lines.Count==0)return;
 var dialog=new Options(this,"Replace text","Replace");
 dialog.Note("Covers the selected text with a text box.");
 var input=new TextBox{Text=sel.Value.Text,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=60};dialog.Body.Children.Add(input);
 var remove=new CheckBox{Content="Remove the original text from the saved PDF",IsChecked=true,Margin=new Thickness(0,8,0,0)};dialog.Body.Children.Add(remove);
 // A queued scripted answer supplies the text and skips the dialog.
 if(PageDialogs.Scripted.Count>0)input.Text=PageDialogs.Scripted.Dequeue();else if(dialog.ShowDialog()!=true)return;
 var text=(input.Text??"").Replace("\r\n","\n").Trim();if(text.Length==0)return;
 var first=sel.Value.Lines[0];
 // The size is 0.75 of the first line's smaller side, rounded to halves, and at least 4. For
 // example, a height of 14 gives 10.5. A zero width is ignored.
 var size=Math.Max(4,Math.Round(Math.Min(first.Y1-first.Y0,first.X1-first.X0>0?first.X1-first.X0:double.PositiveInfinity)*.75*2)/2);
 var box=Model.Markups.Bbox(sel.Value.Lines.SelectMany(TextGeom.QuadOf));
 ReplaceArea(sel.Value.Page,[new Pt(box.X0-.5,box.Y0-.5),new Pt(box.X1+.5,box.Y1+.5)],text,size,remove.IsChecked==true);
 SetTextSel(null);
}

static Zalvidor.Engine.TextEdit EngineEdit(TextEditRef e)=>new(e.Op,e.From,e.To,e.Text,e.Font,e.Move);
/// Time taken by the last text write, in milliseconds.
public double LastEditMs{get;private set;}
Task<string?> ApplyTextEdit(TextEditRef e,string original,Dictionary<string,byte[]>?fonts=null)=>ApplyTextEdits([(e,original)],fonts);
async Task<string?> ApplyTextEdits(List<(TextEditRef e,string original)> es,Dictionary<string,byte[]>? fonts=null){
 var e=es[0].e;var key=$"{e.Src}:{e.Index}";
 // The engine gets every stored edit for this source page plus these ones, not just the new edits.
 var edits=store.WithTextEdits(es).Where(x=>x.Src==e.Src&&x.Index==e.Index).Select(EngineEdit).ToList();
 var sw=Stopwatch.StartNew();
 var error=await engine.SetTextEdits(e.Src,e.Index,edits,fonts);LastEditMs=sw.Elapsed.TotalMilliseconds;
 // On an engine error the store and caches are left untouched.
 if(error!=null)return error;
 if(edits.Count>0)shownTextEdits[key]=Json.Write(edits);else shownTextEdits.Remove(key);
 SourceChanged(e.Src,e.Index);
 store.EditTexts(es);
 return null;
}

/// <summary>
/// Call after the engine rewrites a source page, so cached text and both views reflect it.
/// </summary>
void SourceChanged(int src,int index){
 pageTexts.Remove($"{src}:{index}");
 // Read again now rather than at its next use, so that a drag right after an edit finds the run.
 for(int i=0;i<store.Pages.Count;i++)if(TextKey(i)==$"{src}:{index}"){TextOf(i);break;}
 viewer.RedrawSource(src,index);
 (pagesPanel as PagesPanel)?.RedrawSource(src,index);
}
}

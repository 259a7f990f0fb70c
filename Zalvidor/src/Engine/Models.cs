/*
 * Records that hold engine data: a save request that bundles pages, markups, scales and resources,
 * OCR lines for each page, extracted page text with its links, and text edits.
 */
using System;
using System.Collections.Generic;
using Zalvidor.Model;

namespace Zalvidor.Engine
{
	public sealed record OcrPage(int DocId, int Index, IReadOnlyList<OcrText> Lines);
	public sealed record SaveRequest
	{
		public required IReadOnlyList<OutPage> Pages;
		public required IReadOnlyList<Markup> Markups;
		public IReadOnlyList<Markup> Viewports;
		public IReadOnlyList<Markup> Redactions;
		public required IReadOnlyDictionary<int, PageScale> Scales;
		public PageScale DefaultScale;
		public IReadOnlyList<RawBookmark> Bookmarks;
		public Dictionary<string, RawImage> Images;
		public Dictionary<string, byte[]> Fonts;
		public IReadOnlyList<Layer> Layers;
		public HeaderFooter HeaderFooter;
		public string FileName;
		public IReadOnlyList<string> Labels;
		public IReadOnlyList<OcrPage> Ocr;
		public byte[] OcrFont;
		/// <summary>
		/// Only DefaultScale, Images, Fonts, Layers and FileName get defaults here. Viewports,
		/// Redactions, Bookmarks, HeaderFooter, Labels, Ocr and OcrFont stay null unless an
		/// initializer sets them, and every initializer must set the required Pages, Markups and
		/// Scales.
		/// </summary>
		public SaveRequest()
		{
			DefaultScale = Model.Measure.DefaultScale;
			Images = new Dictionary<string, RawImage>();
			Fonts = new Dictionary<string, byte[]>();
			Layers = Array.Empty<Layer>();
			FileName = "";
		}
	}
	/// <summary>
	/// Url, Page, AtX and AtY are optional and default to null, so only Rect is always given.
	/// </summary>
	public sealed record PageLink(double[] Rect, string Url = null,
		int? Page = null, double? AtX = null, double? AtY = null);
	public sealed record PageText(string Text, float[] Boxes, IReadOnlyList<PageLink> Links);
	public sealed record TextEdit(int Op, int From, int To, string Text,
		string Font = null, double[] Move = null, string Overlay = null);
}

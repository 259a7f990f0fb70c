/*
 * Declares the two OCR language choices, English and Arabic.
 */
namespace Zalvidor.Ocr;

public enum OcrLang { English, Arabic }

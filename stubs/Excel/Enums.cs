// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): the enumerations that the add-in names, with Excel's values.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135, xlCalculationSemiautomatic = 2 }
    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }
    public enum XlFindLookIn { xlFormulas = -4123, xlValues = -4163, xlComments = -4144 }
    public enum XlLookAt { xlWhole = 1, xlPart = 2 }
    public enum XlSearchOrder { xlByRows = 1, xlByColumns = 2 }
    public enum XlSearchDirection { xlNext = 1, xlPrevious = 2 }
    /// <summary>
    /// Only three of Excel's paste types; Excel also has xlPasteFormulas and others.
    /// </summary>
    public enum XlPasteType { xlPasteAll = -4104, xlPasteValues = -4163, xlPasteFormats = -4122 }
    public enum XlHAlign { xlHAlignGeneral = 1, xlHAlignCenter = -4108, xlHAlignLeft = -4131, xlHAlignRight = -4152 }
    public enum XlRgbColor { rgbBlack = 0, rgbRed = 255, rgbWhite = 16777215 }
}

/*
 * Holds one captured state of a worksheet range: its workbook, sheet, address and scope, plus
 * per-cell arrays of formulas, number formats, values and colours, and a protection flag.
 */
using System;

namespace Outils_Excel___Zalteno.Fonctions.Undo
{
    public sealed class UndoSnapshot
    {
        public string Label { get; set; }
        public string WorkbookName { get; set; }
        public string SheetName { get; set; }
        public string Address { get; set; }
        public SnapshotScope Scope { get; set; }

        /// <summary>
        /// Defaults to local time when the instance is constructed.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public object[,] Formula { get; set; }
        public object[,] NumberFormat { get; set; }
        public object[,] Value2 { get; set; }
        public object[,] InteriorColor { get; set; }
        public object[,] FontColor { get; set; }

        public bool WasProtected { get; set; }
    }
}

/*
 * Installs and activates the Macros_COM.xlam add-in, then turns each stored shortcut into an Excel
 * OnKey binding. Shortcuts of type INT or POL become calls to the add-in macros ApplyInterior or
 * ApplyFont, with a normalized hex colour as the argument; any other type is passed to OnKey
 * unchanged as a procedure name. RebindAll clears the letter bindings and then registers the
 * stored ones again, so changes to the store take effect. When any stored entry still has an
 * INT_Color_/POL_Color_ type, a migration rewrites it into the type-plus-colour form, saves the
 * store, and deletes the matching per-colour Subs from the add-in's Raccourcis_Div module. COM
 * objects obtained along the way are released in finally blocks.
 */
using Microsoft.Office.Interop.Excel;
using Outils_Excel___Zalteno.Fonctions.JSON;
using Outils_Excel___Zalteno.Fonctions.Logging;
using Outils_Excel___Zalteno.WPF_UserForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Action = System.Action;
using Application = Microsoft.Office.Interop.Excel.Application;
using Button = System.Windows.Forms.Button;
using Cursors = System.Windows.Forms.Cursors;
using Path = System.IO.Path;
using Slider = System.Windows.Controls.Slider;

namespace Outils_Excel___Zalteno.Fonctions
{
    internal static class Raccourcis
    {
        /// <summary>
        /// Used as the file name in the AddIns folder and as the workbook name in Workbooks; the
        /// AddIns collection itself is looked up by the title "Macros_COM", without the extension.
        /// </summary>
        public const string XlamName = "Macros_COM.xlam";

        public static void RunRaccourcis()
        {
            ShortCutForm form = new ShortCutForm();
            form.ShowDialog();
        }

        public static void RunIndex()
        {
            ShortCutIndex form = new ShortCutIndex();
            form.ShowDialog();
        }

        /// <summary>
        /// Copies the add-in from the program's base directory into the user's AppData
        /// Microsoft\AddIns folder only when no copy is there yet, so an existing copy is never
        /// overwritten, then marks it installed in Excel.
        /// </summary>
        public static void LoadXlamAddIn()
        {
            string xlamPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "AddIns", XlamName);

            string sourceXlam = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, XlamName);

            if (!File.Exists(xlamPath))
            {
                try { File.Copy(sourceXlam, xlamPath, true); }
                catch (Exception ex)
                {
                    // A failed copy stops here: the error is logged, the user is told,
                    // Ribbon._isBusy is set, and Excel's AddIns collection is never touched.
                    Logger.Error("Copie du .xlam vers AppData", ex);
                    System.Windows.MessageBox.Show("Fichier XLAM inexistant, veuillez contacter le support");
                    Ribbon._isBusy = true;
                    return;
                }
            }

            Application app = Globals.ThisAddIn.Application;
            AddIns addIns = null;
            AddIn addIn = null;
            try
            {
                addIns = app.AddIns;
                // The indexer throws when no add-in has this title; the catch below logs it, and
                // in that case the telemetry event is not sent.
                addIn = addIns["Macros_COM"];
                // Installed is written only when it is false, so an add-in that is already active
                // is left as it is.
                if (!addIn.Installed)
                {
                    addIn.Installed = true;
                }

                ApplicationInsights.ApplicationInsight("FirstDemarrage", 1);
                return;

            }
            catch (Exception ex)
            {
                Logging.Logger.Error("Activation du complément Macros_COM", ex);
                return;
            }
            finally
            {
                // Runs on both the success and the failure path; null references, such as addIn
                // when the lookup threw, are skipped by ReleaseCom.
                ReleaseCom(addIn, addIns);
            }
        }

        /// <summary>
        /// Binds every stored shortcut in turn, and a failure on one binding is logged without
        /// stopping the rest.
        /// </summary>
        public static void ScInit()
        {
            var excelApplication = Globals.ThisAddIn.Application;

            foreach (var item in JsonReader.Reader.Read())
            {
                // Entries with blank keys or a blank type cannot be bound and are skipped
                // silently.
                if (string.IsNullOrWhiteSpace(item.keys) || string.IsNullOrWhiteSpace(item.type))
                    continue;

                string proc = BuildOnKeyProcedure(item);
                // A null here means an INT/POL entry whose colour failed NormalizeHex, so that
                // entry is not bound.
                if (proc == null) continue;

                // Keys are lowercased before binding, for example "^+A" becomes "^+a".
                try { excelApplication.OnKey(item.keys.ToLowerInvariant(), proc); }
                catch (Exception ex) { Logging.Logger.Error($"OnKey échoué pour '{item.keys}' → {proc}", ex); }
            }
            // The telemetry event is sent after the loop whether or not any binding failed.
            ApplicationInsights.ApplicationInsight("Demarrage", 1);
        }

        /// <summary>
        /// Walks character codes 65 to 90 ('A' to 'Z'), lowercases each letter and clears four
        /// combinations for it: plain, Ctrl (^), Ctrl+Shift (^+) and Ctrl+Alt (^%). Passing
        /// Type.Missing as the procedure returns the key to Excel's normal behaviour.
        /// </summary>
        public static void ScReset()
        {
            var excelApplication = Globals.ThisAddIn.Application;
            for (int code = 65; code <= 90; code++)
            {
                string key = ((char)code).ToString().ToLowerInvariant();
                // A throw on any of the four calls skips the remaining combinations for that
                // letter only; the loop moves on to the next letter.
                try
                {
                    excelApplication.OnKey(key, Type.Missing);
                    excelApplication.OnKey("^" + key, Type.Missing);
                    excelApplication.OnKey("^+" + key, Type.Missing);
                    excelApplication.OnKey("^%" + key, Type.Missing);
                }
                catch (Exception ex)
                {
                    Logging.Logger.Warn($"ScReset: échec libération '{key}' ({ex.Message})");
                }
            }
        }

        /// <summary>
        /// The order matters: clearing first means a letter shortcut removed from the store no
        /// longer stays bound once ScInit has bound the current entries again.
        /// </summary>
        public static void RebindAll()
        {
            ScReset();
            ScInit();
        }

        /// <summary>
        /// The type is compared without regard to case. For example, {type "int", color "#ff8000"}
        /// gives 'ApplyInterior "FF8000"', while a null or empty type gives null.
        /// </summary>
        public static string BuildOnKeyProcedure(JsonReader.ShortCut sc)
        {
            if (sc == null || string.IsNullOrEmpty(sc.type)) return null;

            if (string.Equals(sc.type, "INT", StringComparison.OrdinalIgnoreCase))
                return BuildColorProc("ApplyInterior", sc.color);
            if (string.Equals(sc.type, "POL", StringComparison.OrdinalIgnoreCase))
                return BuildColorProc("ApplyFont", sc.color);

            // Type inconnu : on forwarde tel quel (macro custom ou macro native Excel).
            return sc.type;
        }

        /// <summary>
        /// Wraps the macro name and the double-quoted hex text in single quotes, so the OnKey
        /// procedure string carries the colour argument with the call; null when the colour does
        /// not normalize.
        /// </summary>
        private static string BuildColorProc(string macroName, string colorHtml)
        {
            string hex = NormalizeHex(colorHtml);
            if (hex == null) return null;
            return $"'{macroName} \"{hex}\"'";
        }

        /// <summary>
        /// Removes one leading '#', requires exactly six remaining characters and uppercases them;
        /// the characters are not checked for being hex digits. For example, "#a1b2c3" gives
        /// "A1B2C3", while "abc" or "#1234567" gives null.
        /// </summary>
        public static string NormalizeHex(string colorHtml)
        {
            if (string.IsNullOrEmpty(colorHtml)) return null;
            string hex = colorHtml.StartsWith("#") ? colorHtml.Substring(1) : colorHtml;
            if (hex.Length != 6) return null;
            return hex.ToUpperInvariant();
        }

        /// <summary>
        /// Returns without saving and without touching the add-in when no entry has a legacy type,
        /// so calling it on every start is harmless once migrated.
        /// </summary>
        public static void MigrateV2IfNeeded()
        {
            List<JsonReader.ShortCut> current = JsonReader.GetAll();

            bool needsMigration = current.Any(s =>
                s.type != null
                && (s.type.StartsWith("INT_Color_", StringComparison.OrdinalIgnoreCase)
                    || s.type.StartsWith("POL_Color_", StringComparison.OrdinalIgnoreCase)));
            if (!needsMigration) return;

            Logger.Info("Migration v2 détectée : conversion des entrées héritées.");

            var converted = new List<JsonReader.ShortCut>(current.Count);
            int countConverted = 0;
            int countDropped = 0;
            foreach (var sc in current)
            {
                // Entries without a legacy type come back unchanged and are kept; a null result
                // means the entry is dropped from the saved list.
                var entry = ConvertLegacyEntry(sc, out bool wasConverted);
                if (entry == null)
                {
                    countDropped++;
                    continue;
                }
                converted.Add(entry);
                if (wasConverted) countConverted++;
            }

            // The converted list replaces the store before the Subs are deleted, so even if the
            // deletion fails the store no longer names any per-colour macro.
            JsonReader.Save(converted);
            Logger.Info($"Migration v2 : {countConverted} entrée(s) convertie(s), {countDropped} ignorée(s).");

            WipeLegacyColorMacros();
        }

        /// <summary>
        /// Returns the input unchanged with wasConverted false for null, untyped or non-legacy
        /// entries, null for legacy entries that must be dropped, and a new entry otherwise. Only
        /// type, keys and color are set on the new entry.
        /// </summary>
        private static JsonReader.ShortCut ConvertLegacyEntry(
            JsonReader.ShortCut sc, out bool wasConverted)
        {
            wasConverted = false;
            if (sc == null || string.IsNullOrEmpty(sc.type)) return sc;

            string newType;
            if (sc.type.StartsWith("INT_Color_", StringComparison.OrdinalIgnoreCase))
                newType = "INT";
            else if (sc.type.StartsWith("POL_Color_", StringComparison.OrdinalIgnoreCase))
                newType = "POL";
            else
                return sc;

            int lastUnderscore = sc.type.LastIndexOf('_');
            // The colour is the text after the last underscore. For example, "INT_Color_FF0000"
            // gives "FF0000" and then {type INT, color "#FF0000"}, while "POL_Color_F00" fails the
            // length check and the entry is dropped.
            string hex = NormalizeHex(lastUnderscore >= 0 ? sc.type.Substring(lastUnderscore + 1) : null);
            if (hex == null)
            {
                Logger.Warn($"Migration v2 : type legacy invalide '{sc.type}' (keys='{sc.keys}'), ignoré.");
                return null;
            }

            // A white interior fill is dropped rather than converted; per the log message, the new
            // macro does not support this transparent-fill shortcut.
            if (newType == "INT" && string.Equals(hex, "FFFFFF", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info($"Migration v2 : raccourci 'remplissage transparent' (keys='{sc.keys}') supprimé — non supporté par la nouvelle macro.");
                return null;
            }

            wasConverted = true;
            return new JsonReader.ShortCut
            {
                type = newType,
                keys = sc.keys,
                color = "#" + hex
            };
        }

        /// <summary>
        /// Goes from Workbooks by XlamName through VBProject and VBComponents to the CodeModule of
        /// Raccourcis_Div, and deletes every Sub whose declaration line starts with "Sub
        /// INT_Color_" or "Sub POL_Color_".
        /// </summary>
        public static void WipeLegacyColorMacros()
        {
            var app = Globals.ThisAddIn.Application;
            dynamic workbooks = null;
            dynamic workbook = null;
            dynamic vbProject = null;
            dynamic components = null;
            dynamic component = null;
            dynamic codeModule = null;

            try
            {
                workbooks = app.Workbooks;
                workbook = workbooks[XlamName];
                vbProject = workbook.VBProject;
                components = vbProject.VBComponents;
                component = components.Item("Raccourcis_Div");
                codeModule = component.CodeModule;

                int deletedCount = 0;
                bool deletedAny;
                // Each deletion shifts the line numbers, so the scan breaks after one deletion and
                // starts over. The loop ends after a full pass that deletes nothing; a procedure
                // whose deletion keeps failing only logs a warning, so the loop cannot repeat
                // forever.
                do
                {
                    deletedAny = false;
                    int total = codeModule.CountOfLines;
                    for (int i = 1; i <= total; i++)
                    {
                        string line = ((string)codeModule.get_Lines(i, 1)).Trim();
                        if (!line.StartsWith("Sub INT_Color_", StringComparison.OrdinalIgnoreCase)
                            && !line.StartsWith("Sub POL_Color_", StringComparison.OrdinalIgnoreCase))
                            continue;

                        int parenIdx = line.IndexOf('(');
                        if (parenIdx <= 4) continue;
                        // The name lies between the four characters "Sub " and the first '('. For
                        // example, "Sub INT_Color_FF0000()" gives "INT_Color_FF0000".
                        string procName = line.Substring(4, parenIdx - 4).Trim();

                        try
                        {
                            int startLine = codeModule.get_ProcStartLine(
                                procName, Microsoft.Vbe.Interop.vbext_ProcKind.vbext_pk_Proc);
                            int countLines = codeModule.get_ProcCountLines(
                                procName, Microsoft.Vbe.Interop.vbext_ProcKind.vbext_pk_Proc);
                            codeModule.DeleteLines(startLine, countLines);
                            deletedCount++;
                            deletedAny = true;
                            break;
                        }
                        catch (Exception exProc)
                        {
                            Logger.Warn($"WipeLegacy: échec suppression {procName} : {exProc.Message}");
                        }
                    }
                } while (deletedAny);

                // The add-in workbook is saved only when something was deleted, so an already
                // clean module leaves the file untouched.
                if (deletedCount > 0)
                {
                    workbook.Save();
                    Logger.Info($"Migration v2 : {deletedCount} Sub legacy purgée(s) du .xlam.");
                }
            }
            catch (COMException cex) when (cex.HResult == -2146827284)
            {
                // This HResult is logged separately as refused access to the VBA project object
                // model; this stops the purge, but the migrated store was already saved.
                Logger.Error("Accès VBOM refusé pendant WipeLegacyColorMacros", cex);
            }
            catch (Exception ex)
            {
                Logger.Error("WipeLegacyColorMacros", ex);
            }
            finally
            {
                // Released in the reverse order of acquisition.
                ReleaseCom(codeModule, component, components, vbProject, workbook, workbooks);
            }
        }

        /// <summary>
        /// Skips nulls and non-COM objects, and swallows errors so that one failed release does not
        /// stop the others; each object gets a single ReleaseComObject call.
        /// </summary>
        private static void ReleaseCom(params object[] comObjects)
        {
            foreach (var comObject in comObjects)
            {
                try
                {
                    if (comObject != null && System.Runtime.InteropServices.Marshal.IsComObject(comObject))
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
                }
                catch { }
            }
        }
    }

}

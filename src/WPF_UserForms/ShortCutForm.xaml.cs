/*
 * Lets the user create, change or delete keyboard shortcuts stored through JsonReader and
 * JsonEdit. Two toggle buttons set the mode. In create mode the type list is fixed, and each type
 * either offers fixed actions or asks for a color. In change mode the type list is built from the
 * stored entries, and picking a type or color loads its stored combination into the modifier combo
 * box and the letter box, remembering it in _oldKeys. Confirm builds a string of the form "^" plus
 * an optional modifier plus a lowercase letter, checks it for conflicts, writes the JSON, calls
 * Raccourcis.RebindAll and closes. In change mode, Cancel deletes the entry held in _oldKeys.
 */
using Outils_Excel___Zalteno.Fonctions;
using Outils_Excel___Zalteno.Fonctions.JSON;
using Outils_Excel___Zalteno.Fonctions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Outils_Excel___Zalteno.WPF_UserForms
{
    /// <summary>
    /// Logique d’interaction pour ShortCutForm.xaml
    /// </summary>
    public partial class ShortCutForm : Window
    {
        /// <summary>
        /// Red border put on the letter box when the letter is invalid or the combination is taken;
        /// TextBox_PreviewTextInput sets it back to DefaultBorder on the next typed character.
        /// </summary>
        private static readonly Brush ErrorBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2A00"));
        private static readonly Brush DefaultBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#808080"));
        /// <summary>
        /// Stored names for fill-color and font-color shortcuts; in change mode every stored type
        /// starting with one of these collapses into a single type entry.
        /// </summary>
        private const string ColorIntKey = "INT";
        private const string ColorPolKey = "POL";

        /// <summary>Vrai si l'utilisateur a confirmé une action (création, modification ou suppression).</summary>
        public bool Confirmed { get; private set; }
        /// <summary>
        /// Set only in change mode when a color type is chosen, then passed to ColorForm and
        /// FindColor so the color lookup stays within fill colors or font colors.
        /// </summary>
        private string _colorFilter;
        /// <summary>
        /// ModifyShortcut refuses to run while this is blank, and Cancel_Click deletes exactly this
        /// combination.
        /// </summary>
        private string _oldKeys; // combinaison d'origine en mode modification (vide en mode création)
        public ShortCutForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs whenever the type selection changes. In create mode it picks the panel and window
        /// height and refills the action list. In change mode it clears the inputs, then either
        /// shows the color panel (the combination is loaded later by ColorChoice) or loads the
        /// stored combination for the type at once.
        /// </summary>
        private void CB_ChangeSelection(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            //Reset la couleur du cercle
            ColorCircle.Background = new SolidColorBrush(Colors.Transparent);
            _oldKeys = null; // la combinaison d'origine est relue pour le type choisi

            string selectedType = (ComboboxType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
            // With no selected item (empty or just cleared list) the method stops here, after the
            // preview circle and _oldKeys have already been reset.
            if (selectedType is null) return;

            // Create mode: the ShortcutPanel is shown by default and hidden again below for the
            // color types.
            if (CreateBtn.IsChecked == true)
            {
                ShortcutPanel.Visibility = Visibility.Visible;
                ColorPanel.Visibility = Visibility.Collapsed;
                Height = 425;

                // The action list is rebuilt on each change so that actions from the previous
                // category do not remain selectable.
                ComboboxShortcut.Items.Clear();
                switch (selectedType)
                {
                    // Color types need no action choice: the color itself, stored with the
                    // combination, tells the shortcuts of this kind apart.
                    case "Remplissage de cellule":
                    case "Couleur de police":
                        ShortcutPanel.Visibility = Visibility.Collapsed;
                        ColorPanel.Visibility = Visibility.Visible;
                        Height = 450;
                        break;
                    case "Format de cellule":
                        AddShortcuts(
                            "Date JJ MM AAAA",
                            "Date Janv 25",
                            "Format ooo",
                            "Format Pourcentage");
                        break;
                    case "Bordures de cellule":
                        AddShortcuts(
                            "Bordures Extérieurs épaisses",
                            "Bordures inférieurs",
                            "Bordures Aucune bordures");
                        break;
                    case "Autres raccourcis":
                        AddShortcuts(
                            "Suppression de la feuille active",
                            "Nouvelle feuille de calcul",
                            "Nouvelle note",
                            "Suppression de la note",
                            "Masquer la note",
                            "Actualisation des filtres du tableau",
                            "Réinitialisation des filtres",
                            "Ajustement des colonnes",
                            "Fusion des cellules sélectionnées",
                            "Défusionner les cellules sélectionnées",
                            "Afficher les lignes masquées",
                            "Afficher les colonnes masquées",
                            "Masquer les lignes sélectionnées",
                            "Masquer les colonnes sélectionnées");
                        break;
                    default:
                        break;
                }
                // The first action is preselected, so CreateShortcut normally finds a value in
                // ComboboxShortcut.SelectedValue.
                if (ComboboxShortcut.Items.Count > 0)
                    ComboboxShortcut.SelectedIndex = 0;
            }
            else
            {
                // Change mode: the modifier goes back to index 0 and the letter is cleared, so a
                // combination loaded for the previous type does not linger.
                Height = 375;
                ComboboxShortcut.Items.Clear();
                ComboBoxKey.SelectedIndex = 0;
                LetterTxtBox.Text = "";

                // Couleurs de police : panneau color obligatoire
                switch (selectedType)
                {
                    // Color types return early and leave _oldKeys null until ColorChoice finds the
                    // entry for a chosen color.
                    case "Remplissage de cellule":
                        _colorFilter = ColorIntKey;
                        ShortcutPanel.Visibility = Visibility.Collapsed;
                        ColorPanel.Visibility = Visibility.Visible;
                        Height = 450;
                        return;
                    case "Couleur de police":
                        _colorFilter = ColorPolKey;
                        ShortcutPanel.Visibility = Visibility.Collapsed;
                        ColorPanel.Visibility = Visibility.Visible;
                        Height = 450;
                        return;
                }

                ColorPanel.Visibility = Visibility.Collapsed;
                Height = 375;

                // Stored names use underscores, so "Format de cellule" is looked up as
                // "Format_de_cellule", the reverse of the conversion in ChangeToggle_Click.
                string key = JsonReader.GetKeys(selectedType.Replace(" ", "_"));
                _oldKeys = key;
                if (!string.IsNullOrWhiteSpace(key))
                    ApplyCombinaisonToUi(key);
            }
        }

        private void AddShortcuts(params string[] items)
        {
            foreach (string item in items)
                ComboboxShortcut.Items.Add(item);
        }

        /// <summary>
        /// The window height is left as it is here; CB_ChangeSelection sets it once a type is
        /// chosen.
        /// </summary>
        private void CreateToggle_Click(object sender, RoutedEventArgs e)
        {
            CreateBtn.IsChecked = true;
            ChangeBtn.IsChecked = false;

            ShortcutPanel.Visibility = Visibility.Collapsed;
            ColorPanel.Visibility = Visibility.Collapsed;

            ComboBoxKey.SelectedIndex = 0;
            LetterTxtBox.Text = "";

            CancelBtn.Content = "ANNULER";
            ConfirmBtn.Content = "CRÉER";

            // These texts must match the case labels in CB_ChangeSelection and the comparisons in
            // CreateShortcut exactly, or the type falls to the default branch.
            ComboboxType.Items.Clear();
            foreach (string item in new[]
            {
                "Remplissage de cellule",
                "Couleur de police",
                "Format de cellule",
                "Bordures de cellule",
                "Autres raccourcis"
            })
                ComboboxType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = item });
        }

        /// <summary>
        /// Fills the type list only from what is stored, so a user can only pick a type that has at
        /// least one entry.
        /// </summary>
        private void ChangeToggle_Click(object sender, RoutedEventArgs e)
        {
            CreateBtn.IsChecked = false;
            ChangeBtn.IsChecked = true;

            ShortcutPanel.Visibility = Visibility.Collapsed;
            ColorPanel.Visibility = Visibility.Collapsed;
            Height = 375;

            CancelBtn.Content = "SUPPRIMER";
            ConfirmBtn.Content = "MODIFIER";

            ComboboxType.Items.Clear();

            // With nothing stored, the type list stays empty after the message while the buttons
            // still show change mode.
            List<string> existingTypes = JsonReader.GetAllType();
            if (existingTypes.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("Aucun raccourci à modifier ou supprimer.");
                return;
            }

            //Basé sur les donnés du Json ajoute conditonnellement les items au combobox
            //Les filtres et les orders améliorent l'expérience utilisateur en affichant une liste claire et ordonnée des types de raccourcis disponibles
            bool hasFillColors = existingTypes.Any(t => t.StartsWith(ColorIntKey, StringComparison.OrdinalIgnoreCase));
            // Prefix tests are case-insensitive, so stored names such as "int…" or "Pol…" are also
            // grouped.
            bool hasFontColors = existingTypes.Any(t => t.StartsWith(ColorPolKey, StringComparison.OrdinalIgnoreCase));

            // The two color groups are listed first; the other types follow in the order
            // JsonReader returns them.
            if (hasFillColors)
                ComboboxType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Remplissage de cellule" });
            if (hasFontColors)
                ComboboxType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Couleur de police" });

            foreach (string type in existingTypes)
            {
                // Color entries are skipped here because they are already covered by the single
                // group items added above.
                if (type.StartsWith(ColorIntKey, StringComparison.OrdinalIgnoreCase)
                    || type.StartsWith(ColorPolKey, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Underscores become spaces, e.g. "Bordures_de_cellule" shows as "Bordures de
                // cellule", and CB_ChangeSelection and ModifyShortcut convert it back.
                ComboboxType.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = type.Replace("_", " ") });
            }
        }

        /// <summary>
        /// Opens a color picker and shows the chosen color in ColorCircle, which is where
        /// TryGetSelectedColor reads it back from.
        /// </summary>
        private void ColorChoice(object sender, RoutedEventArgs e)
        {
            if (CreateBtn.IsChecked == true)
            {
                // Création : ouvre le sélecteur de couleur libre et applique la couleur choisie au cercle de prévisualisation.
                // En mode création, la combinaison est saisie par l'utilisateur (pas de lecture du JSON).
                MainColorDialog colorDialog = new MainColorDialog();
                colorDialog.ShowDialog();
                try
                {
                    // The choice is read from a static property after the dialog closes; if that
                    // value is not a parseable color string, the conversion throws and the catch
                    // shows a message instead.
                    Color color = (Color)ColorConverter.ConvertFromString(MainColorDialog.HtmlSelection);
                    ColorCircle.Background = new SolidColorBrush(color);
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show("Aucune couleur sélectionnée");
                }
            }
            else
            {
                // Modification / suppression : même UI, mais on lit le raccourci existant pour cette couleur.
                ColorForm colorForm = new ColorForm(_colorFilter);
                colorForm.ShowDialog();
                // An empty result means no color came back from ColorForm; _oldKeys stays null and
                // a later Modify stops with its "nothing selected" message.
                if (string.IsNullOrEmpty(ColorForm.htmlColor))
                    return;


                try
                {
                    Color color = (Color)ColorConverter.ConvertFromString(ColorForm.htmlColor);
                    ColorCircle.Background = new SolidColorBrush(color);
                }
                catch (Exception ex)
                {
                    Outils_Excel___Zalteno.Fonctions.Logging.Logger.Warn($"ColorChoice : couleur invalide '{ColorForm.htmlColor}' ({ex.Message})");
                    return;
                }

                // Looks up the entry by filter and by the color string exactly as ColorForm
                // returned it; its keys become the combination that Modify replaces and Cancel
                // deletes.
                JsonReader.ShortCut existing = JsonReader.FindColor(_colorFilter, ColorForm.htmlColor);
                if (existing == null)
                {
                    Outils_Excel___Zalteno.Fonctions.Logging.Logger.Warn($"ColorChoice : aucune entrée pour filter='{_colorFilter}' color='{ColorForm.htmlColor}'");
                    return;
                }

                _oldKeys = existing.keys;
                ApplyCombinaisonToUi(existing.keys);
            }
        }
        private void TextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Any typed input first clears a previous error border.
            LetterBoxBorder.BorderBrush = DefaultBorder;
            // Accepte uniquement une lettre saisie ; remplace le texte existant.
            if (string.IsNullOrEmpty(e.Text) || !char.IsLetter(e.Text, 0))
            {
                e.Handled = true;
                return;
            }

            // The typed letter replaces the text instead of being added to it, so typing "a" then
            // "b" leaves "B", not "AB".
            LetterTxtBox.Text = e.Text.ToUpperInvariant();
            LetterTxtBox.CaretIndex = LetterTxtBox.Text.Length;
            e.Handled = true;
        }
        /// <summary>
        /// Exceptions from either path are logged and shown; the window stays open and Confirmed
        /// keeps its value.
        /// </summary>
        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CreateBtn.IsChecked == true)
                    CreateShortcut();
                else
                    ModifyShortcut();
            }
            catch (Exception ex)
            {
                Logger.Error("Confirm_Click", ex);
                System.Windows.Forms.MessageBox.Show($"Une erreur est survenue : {ex.Message}");
            }
        }

        /// <summary>
        /// Checks, in this order: a type is chosen, the letter is valid, the combination is not
        /// reserved, a color exists for color types, an action is chosen for other types, the color
        /// is unused, and the combination is free. Only then does it write.
        /// </summary>
        private void CreateShortcut()
        {
            if (ComboboxType.SelectedIndex == -1)
            {
                System.Windows.Forms.MessageBox.Show("Merci de sélectionner un raccourcis");
                return;
            }

            if (!ValidateLetterInput()) return;
            if (!TryBuildCombinaison(out string combinaison)) return;

            string selectedType = (ComboboxType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
            bool isFill = selectedType == "Remplissage de cellule";
            bool isFont = selectedType == "Couleur de police";

            string color = null;
            // The color comes from the preview circle; the transparent brush set by
            // CB_ChangeSelection counts as no color.
            if ((isFill || isFont) && !TryGetSelectedColor(out color))
            {
                System.Windows.Forms.MessageBox.Show("Merci de sélectionner une couleur.");
                return;
            }

            string nom;
            if (isFill)
                nom = ColorIntKey;
            else if (isFont)
                nom = ColorPolKey;
            else
            {
                nom = ComboboxShortcut.SelectedValue?.ToString();
                if (string.IsNullOrWhiteSpace(nom))
                {
                    System.Windows.Forms.MessageBox.Show("Merci de sélectionner un raccourcis");
                    return;
                }
                nom = nom.Replace(" ", "_");
            }

            // Colors are stored with a '#' prefix, so "FF2A00" from the circle is looked up as
            // "#FF2A00".
            if ((isFill || isFont) && JsonReader.FindColor(nom, $"#{color}") != null)
            {
                System.Windows.Forms.MessageBox.Show("Vous avez déjà utilisé cette couleur pour un autre raccourcis.");
                return;
            }

            // The combination may not already be used by any stored entry, whatever its type.
            if (JsonReader.ContainsKey(combinaison))
            {
                System.Windows.Forms.MessageBox.Show("Le raccourci que vous avez sélectionné est déjà occupé par un de vos raccourcis");
                LetterBoxBorder.BorderBrush = ErrorBorder;
                return;
            }

            // Only color types store a color; the other types pass null.
            JsonEdit.JsonAdd(nom, combinaison, (isFill || isFont) ? $"#{color}" : null);
            // Called after every JSON change in this form, before Confirmed is set and the window
            // closes.
            Raccourcis.RebindAll();
            Confirmed = true;
            ApplicationInsights.ApplicationInsight("Creation raccourcis", 1, true);
            Close();
        }

        /// <summary>
        /// Replaces an entry by deleting the combination held in _oldKeys and adding a new one,
        /// after the same letter and reserved-key checks as creation.
        /// </summary>
        private void ModifyShortcut()
        {
            if (!ValidateLetterInput()) return;
            if (!TryBuildCombinaison(out string combinaison)) return;

            // The displayed text is read, so a type shown as "Autres raccourcis" is rebuilt as
            // "Autres_raccourcis".
            string selectedType = ComboboxType.Text;
            string nom;
            if (selectedType == "Remplissage de cellule")
                nom = ColorIntKey;
            else if (selectedType == "Couleur de police")
                nom = ColorPolKey;
            else
                nom = (selectedType ?? "").Replace(" ", "_");

            //si aucune combinaison n'a ete selectionné
            if (string.IsNullOrWhiteSpace(_oldKeys))
            {
                System.Windows.Forms.MessageBox.Show("Aucun raccourci à modifier n'a été sélectionné.");
                return;
            }

            // The comparison ignores case. An unchanged combination closes the form without
            // writing, and Confirmed stays false.
            if (string.Equals(combinaison, _oldKeys, StringComparison.OrdinalIgnoreCase))
            {
                Close();
                return;
            }

            // Because an unchanged combination has already returned, any match here belongs to
            // another entry.
            if (JsonReader.ContainsKey(combinaison))
            {
                System.Windows.Forms.MessageBox.Show("Le raccourci que vous avez sélectionné est déjà occupé par un de vos raccourcis");
                LetterBoxBorder.BorderBrush = ErrorBorder;
                return;
            }

            string color = null;
            if (nom == ColorIntKey || nom == ColorPolKey)
            {
                if (!TryGetSelectedColor(out color))
                {
                    System.Windows.Forms.MessageBox.Show("Couleur manquante.");
                    return;
                }
                // The '#' is added so the new entry keeps the same color format that FindColor
                // matched.
                color = $"#{color}";
            }

            // The old entry is removed before the new one is added, so the color and name move to
            // the new combination.
            JsonEdit.JsonDelete(_oldKeys);
            JsonEdit.JsonAdd(nom, combinaison, color);
            Raccourcis.RebindAll();
            Confirmed = true;
            ApplicationInsights.ApplicationInsight("Modification raccourcis", 1, true);
            Close();
        }


        /// <summary>
        /// In change mode this button reads "SUPPRIMER" and deletes the loaded entry instead of
        /// cancelling.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (CreateBtn.IsChecked == true)
            {
                // Annuler en mode création : ferme sans rien faire.
                Close();
                return;
            }

            // On supprime le raccourci chargé, même si la lettre ou la touche ont été changées depuis.
            string combinaison = _oldKeys;

            // Deletion goes ahead only if the loaded combination is still stored.
            if (!JsonReader.ContainsKey(combinaison))
            {
                System.Windows.Forms.MessageBox.Show("Le raccourcis que vous cherchez à modifier n'existe pas.");
                return;
            }

            JsonEdit.JsonDelete(combinaison);
            Raccourcis.RebindAll();
            Confirmed = true;
            System.Windows.Forms.MessageBox.Show("Votre raccourcis a été supprimé");
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Déplacement de la fenêtre chromeless (pas de barre de titre système).
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
        /// <summary>
        /// Escape closes the window in either mode without writing, so Confirmed stays false.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }
        /// <summary>
        /// Construit la combinaison depuis l'UI ; refuse les raccourcis réservés à Excel.
        /// </summary>
        private bool TryBuildCombinaison(out string combinaison)
        {
            // A reserved combination is refused before any JSON lookup or write, and the letter
            // box is flagged.
            combinaison = BuildCombinaison();
            if (ReservedShortcuts.IsReserved(combinaison))
            {
                System.Windows.Forms.MessageBox.Show("Le raccourci que vous avez sélectionné est déjà occupé par un raccourcis Excel prioritaire");
                LetterBoxBorder.BorderBrush = ErrorBorder;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps modifier index 1 to "%" and index 2 to "+", which Excel key strings use for Alt and
        /// Shift, with Ctrl as "^". For example, index 2 with letter "K" gives "^+k", and index 0
        /// with "A" gives "^a".
        /// </summary>
        private string BuildCombinaison()
        {
            string letter = (LetterTxtBox.Text ?? "").ToLowerInvariant();
            string mod;
            switch (ComboBoxKey.SelectedIndex)
            {
                case 1: mod = "%"; break;
                case 2: mod = "+"; break;
                default: mod = ""; break;
            }
            return "^" + mod + letter;
        }

        /// <summary>
        /// Reverses BuildCombinaison. "^%b" has length 3, so the modifier is '%' (index 1) and the
        /// letter box shows "B"; "^b" has length 2, so it gives index 0 with "B".
        /// </summary>
        private void ApplyCombinaisonToUi(string combinaison)
        {
            if (string.IsNullOrEmpty(combinaison)) return;

            //le signe de modification rajoute une case donc la lettre n'est plus en [1]
            char mod = combinaison.Length >= 3 ? combinaison[1] : ' ';
            if (mod == '%')
                ComboBoxKey.SelectedIndex = 1;
            else if (mod == '+')
                ComboBoxKey.SelectedIndex = 2;
            else
                ComboBoxKey.SelectedIndex = 0;

            // The letter is always taken as the last character, whether or not a modifier is
            // present.
            LetterTxtBox.Text = combinaison[combinaison.Length - 1].ToString().ToUpperInvariant();
        }

        /// <summary>Vérifie que la lettre saisie est une lettre simple, sinon signale l'erreur.</summary>
        private bool ValidateLetterInput()
        {
            // Exactly one letter is accepted; empty text or a non-letter marks the border in red
            // and stops the caller.
            string text = LetterTxtBox.Text;
            if (string.IsNullOrEmpty(text) || text.Length > 1 || !char.IsLetter(text[0]))
            {
                LetterBoxBorder.BorderBrush = ErrorBorder;
                return false;
            }
            return true;
        }

        /// <summary>Lit la couleur actuellement affichée dans le cercle, sous forme "RRGGBB" (sans #).</summary>
        private bool TryGetSelectedColor(out string htmlColor)
        {
            htmlColor = null;
            // A brush with alpha 0, such as the transparent reset brush, counts as no color
            // chosen.
            if (!(ColorCircle.Background is SolidColorBrush brush))
                return false;
            if (brush.Color.A == 0)
                return false;

            // Each channel is written as two uppercase hex digits, so red 255, green 42, blue 0
            // gives "FF2A00".
            htmlColor = $"{brush.Color.R:X2}{brush.Color.G:X2}{brush.Color.B:X2}";
            return true;
        }
    }
}

/*
 * A WPF window that shows two shortcut lists read from JSON: a list next to the application, shown
 * through a searchable collection view, and a per-user list under local application data, whose
 * type and key text is rewritten into readable labels before display. The search box uses
 * placeholder text that the filter treats as empty, and each text change refreshes the view. The
 * close button and Escape both clear the static ResumeProcess flag before closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Outils_Excel___Zalteno.Fonctions;


namespace Outils_Excel___Zalteno.WPF_UserForms
{
    /// <summary>
    /// Logique d'interaction pour ShortCutIndex.xaml
    /// </summary>
    public partial class ShortCutIndex : Window
    {
        public ICollectionView RaccourcisView { get; set; }
        /// <summary>
        /// Static, so it is shared by every instance; the close button and Escape handlers set it
        /// to false.
        /// </summary>
        public static bool ResumeProcess;
        public ObservableCollection<ExcelShortCut> LesRaccourcis { get; set; } = new ObservableCollection<ExcelShortCut>();
        public ObservableCollection<UserShortCut> MesRaccourcis { get; set; } = new ObservableCollection<UserShortCut>();
        public ShortCutIndex()
        {
            InitializeComponent();
            LoadLesRaccourcis();
            // The default view wraps the same collection instance, so reloads into LesRaccourcis
            // show up through the filtered view.
            RaccourcisView = CollectionViewSource.GetDefaultView(LesRaccourcis);
            RaccourcisView.Filter = FiltreRaccourcis;
            LoadMesRaccourcis();
            // Bindings in the XAML resolve against this window's public properties.
            this.DataContext = this;
            Fonctions.ApplicationInsights.ApplicationInsight("Index_Raccourcis");

        }


        private void Close_Click(object sender, RoutedEventArgs e)
        {
            ResumeProcess = false;
            this.Close();
        }

        public void LoadLesRaccourcis() //sur Index Raccourcis
        {
            var items = ReadLesRaccourcis();
            // Clearing the existing collection instead of replacing it keeps the view and bindings
            // attached and stops a reload from duplicating entries.
            LesRaccourcis.Clear();

            foreach (var item in items)
            {
                LesRaccourcis.Add(item);
            }
        }
        public void LoadMesRaccourcis() //sur "Mes" Raccourcis
        {
            var items = ReadMesRaccourcis();
            MesRaccourcis.Clear();

            foreach (var item in items)
            {
                // Types starting with INT or POL get fixed labels and keep their colour; any other
                // type has underscores turned into spaces and its colour set to a light grey.
                if (item.type.StartsWith("INT"))
                    item.type = "Remplissage de cellule";
                else if (item.type.StartsWith("POL"))
                    item.type = "Couleur de police";
                else
                {
                    item.type = item.type.Replace("_", " ");
                    item.color = "#F5F5F5";
                }
                // Modifier symbols are expanded before the plus is replaced, so the CTRL text
                // never contains a plus; for example "^+A" becomes "CTRLMAJA".
                item.keys = item.keys.Replace("^", "CTRL").Replace("%", "ALT").Replace("+", "MAJ").ToUpper();
                // The offset 4 matches a leading CTRL: "CTRLA" (length 5) becomes "CTRL + A",
                // while "CTRLMAJA" becomes "CTRL + MAJA" and then "CTRL + MAJ + A" with the
                // separator placed before the last character.
                if (item.keys.Length == 5)
                {
                    item.keys = item.keys.Insert(4, " + ");
                }
                else
                {
                    item.keys = item.keys.Insert(4, " + ");
                    int idx = item.keys.Length - 1;
                    item.keys = item.keys.Insert(idx, " + ");
                }
                MesRaccourcis.Add(item);
            }
        }

        private bool FiltreRaccourcis(object item)
        {
            if (!(item is ExcelShortCut raccourci))
                return false;

            // The placeholder counts as no search, so every shortcut is shown.
            if (string.IsNullOrWhiteSpace(SearchBox.Text) || SearchBox.Text == "Recherche ...")
                return true;

            // Both sides are lowered, making the match case-insensitive; a hit on either type or
            // keys keeps the row.
            string keyword = SearchBox.Text.ToLower();

            bool actionMatch = raccourci.type != null && raccourci.type.ToLower().Contains(keyword);
            bool keysMatch = raccourci.keys != null && raccourci.keys.ToLower().Contains(keyword);

            return actionMatch || keysMatch;
        }
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // RaccourcisView is assigned only after InitializeComponent, so the null check skips
            // refreshing while it is unset.
            RaccourcisView?.Refresh();
        }

        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Pairs with the LostFocus handler: the placeholder is removed on focus and restored
            // in grey when the box is left blank.
            if (SearchBox.Text == "Recherche ...")
            {
                SearchBox.Text = "";
                SearchBox.Foreground = Brushes.Black; // texte normal
            }
        }

        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                SearchBox.Text = "Recherche ...";
                SearchBox.Foreground = Brushes.Gray; // couleur grise pour le placeholder
            }
        }
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove(); // Déplace la fenêtre avec la souris
        }

        /// <summary>
        /// PreviewKeyDown is raised before the focused control gets the key, so Escape closes the
        /// window wherever focus is; Handled stops further routing.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ResumeProcess = false;
                Close();
                e.Handled = true;
            }
        }


        public static List<UserShortCut> ReadMesRaccourcis()
        {
            try
            {
                // Per-user file under the local application data folder; a missing file yields an
                // empty list.
                string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0", "Shortcuts.json");

                if (!File.Exists(filePath))
                    return new List<UserShortCut>();

                string json = File.ReadAllText(filePath);

                var mesRaccourcis = JsonConvert.DeserializeObject<List<UserShortCut>>(json);

                return mesRaccourcis ?? new List<UserShortCut>(); // éviter le null
            }
            catch
            {
                // Any read or parse failure gives an empty list, so the window still opens.
                return new List<UserShortCut>(); // fallback si le fichier est corrompu ou inaccessible
            }

        }
        public static List<ExcelShortCut> ReadLesRaccourcis()
        {
            try
            {
                // Looked up in the application's base directory, beside the executable.
                string chemin = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Liste_Raccourcis.json");

                if (!File.Exists(chemin))
                    return new List<ExcelShortCut>();

                string json = File.ReadAllText(chemin);
                var lesRaccourcis = JsonConvert.DeserializeObject<List<ExcelShortCut>>(json);

                return lesRaccourcis ?? new List<ExcelShortCut>(); // éviter le null
            }
            catch
            {
                return new List<ExcelShortCut>(); // fallback si le fichier est corrompu ou inaccessible
            }

        }
    }

}

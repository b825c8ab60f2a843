/*
 * Shows a window that lists files from a results folder in Google Cloud Storage whose names
 * contain the static TypeName, so callers must set TypeName before constructing it. The
 * constructor loads the list once and binds the window to itself, so the list and SelectedFile are
 * available for binding. Choosing a file stores its full object name in the static ResultFileName
 * and sets ResumeProcess to true before closing; every other way of closing leaves ResumeProcess
 * false. Mouse-wheel input over the list scrolls an enclosing ScrollViewer instead.
 */
using Google.Apis.Storage.v1.Data;
using Outils_Excel___Zalteno.Fonctions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Outils_Excel___Zalteno.WPF_UserForms
{
    /// <summary>
    /// Logique d'interaction pour SelectGCPFile.xaml
    /// </summary>
    public partial class SelectGCPFile : Window
    {
        public ObservableCollection<GCPFile> LesFichiers { get; set; }

        public GCPFile SelectedFile { get; set; }

        public static string[] ResultFileName;
        public static bool ResumeProcess;

        public static string TypeName;
        public SelectGCPFile()
        {
            InitializeComponent();
            ResumeProcess = false; // fermée par sa croix, la fenêtre ne rend pas le choix d'une ouverture précédente
            // Storagefilename returns null after any failure, so the window then opens with an
            // empty list.
            var files = Storagefilename() ?? new List<GCPFile>();
            LesFichiers = new ObservableCollection<GCPFile>(files);
            DataContext = this;

        }
        
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            ResumeProcess = false;
            Close();
        }

        private List<GCPFile> Storagefilename()
        {
            try
            {
                string bucketName = "zalteno-extraction-ai-storage"; // Nom du bucket
                string folderPath = "results/"; // Chemin du dossier dans le bucket
                GoogleCloudStorageService storageService = new GoogleCloudStorageService(bucketName);

                // If TypeName is null, Contains throws ArgumentNullException, which the catch
                // below reports before returning null; matches are sorted by name in descending
                // order.
                var fileNames = storageService.GetFileNames(folderPath)
            .Where(name => name.Contains(TypeName))
            .OrderByDescending(name => name)
            .Select(name => name);

                return fileNames.Select(name => new GCPFile { Name = name, Type = "Microsoft Excel" })
            .ToList();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Erreur critique : " + ex.Message);
                return null;

            }
        }
        // Méthode pour transférer le scroll vers le parent
        private void FileList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scrollViewer = FindVisualParent<ScrollViewer>(sender as DependencyObject);
            if (scrollViewer != null)
            {
                // With a standard notch, Delta is 120, so scrolling down once (Delta -120) moves
                // the offset 40 units further down.
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - (e.Delta / 3.0));
                e.Handled = true;
            }
        }

        // Trouver le parent visuel d'un type donné
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // The search starts at the parent, so the sender itself is never returned; it yields
            // null once the root of the visual tree is passed.
            var parent = VisualTreeHelper.GetParent(child);
            if (parent == null) return null;
            if (parent is T typedParent) return typedParent;
            return FindVisualParent<T>(parent);
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected the window stays open and ResumeProcess keeps its false value.
            if (SelectedFile == null)
            {
                return;
            }
            // Static, so the caller can still read the one-element array after the window has
            // closed.
            ResultFileName = new string[] { SelectedFile.Name.ToString() };
            ResumeProcess = true;
            Close();
        }
    }
}

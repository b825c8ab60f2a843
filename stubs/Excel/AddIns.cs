// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): the add-ins that Excel knows.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class AddIns
    {
        private readonly List<AddIn> _items = new List<AddIn>();

        // Comme Excel, un complément inconnu est une erreur.
        public AddIn this[object Index] => _items.FirstOrDefault(a => string.Equals(a.Name, Index?.ToString(), StringComparison.OrdinalIgnoreCase))
            ?? throw new System.Runtime.InteropServices.COMException("Complément introuvable : " + Index);

        public AddIn Add(string Filename, object CopyFile = null)
        {
            var addIn = new AddIn { Name = System.IO.Path.GetFileNameWithoutExtension(Filename), FullName = Filename };
            _items.Add(addIn);
            return addIn;
        }
    }

    public class AddIn
    {
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        /// <summary>
        /// The stub only stores the flag, whereas in Excel setting Installed to true loads the
        /// add-in and false unloads it.
        /// </summary>
        public bool Installed { get; set; }
    }
}

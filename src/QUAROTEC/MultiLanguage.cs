using System.Windows.Forms;
using System.ComponentModel;
using System;
using System.Threading;
using System.Globalization;
using System.Resources;

namespace QUAROTEC
{
    class MultiLanguage
    {
        private static string DefaultLanguage = "en-001";
        public static string getCurrentLanguage()
        {
            return (ELLARA.Properties.Settings.Default.DefaultLanguage);
        }
        public static void SetDefaultLanguage(string lang)
        {
            // The culture is built first. Where the runtime has no culture of that name (Mono has
            // no en-001), the UI culture is the name's language part, whose neutral resources hold
            // the same texts; the name itself is stored, so every key + lang lookup still matches.
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
            }
            catch (CultureNotFoundException)
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang.Split('-')[0]);
            }
            DefaultLanguage = lang;
            // Persisting the name lets the next start read it back through getCurrentLanguage.
            ELLARA.Properties.Settings.Default.DefaultLanguage = lang;
            ELLARA.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Resources are looked up by formType, so it must be the form's own designer type for the
        /// per-control keys to match.
        /// </summary>
        public static void LoadLanguage(Form form, Type formType)
        {
            if (form != null)
            {
                ComponentResourceManager resources = new ComponentResourceManager(formType);

                // "$this" is the designer's resource key for the form itself; child controls are
                // keyed by their Name.
                resources.ApplyResources(form, "$this");
                Loading(form, resources);
            }
        }

        static void Loading(Control control, ComponentResourceManager resources)
        {
            // Strip items live in Items rather than Controls, so the Controls loop below never
            // reaches them.
            if (control is MenuStrip)
            {
                resources.ApplyResources(control, control.Name);
                MenuStrip ms = (MenuStrip)control;
                {
                    if (ms.Items.Count > 0)
                    {
                        foreach (ToolStripItem item in ms.Items)
                        {
                            Loading(item, resources);
                        }
                    }
                }
            }
            if (control is StatusStrip)
            {
                resources.ApplyResources(control, control.Name);
                foreach (ToolStripItem item in ((StatusStrip)control).Items)
                {
                    resources.ApplyResources(item, item.Name);
                }
            }
            if (control is DataGridView)
            {
                resources.ApplyResources(control, control.Name);
                DataGridViewColumnCollection collection = ((DataGridView)control).Columns;
                // Count covers every column, hidden ones included (Mono's
                // GetColumnCount(DataGridViewElementStates.None) counts none).
                for (int i = 0; i < collection.Count; i++)
                {
                    resources.ApplyResources(collection[i], collection[i].Name);
                }
            }

            // Each child is applied here and then recursed into, so nested containers are reached
            // at any depth.
            foreach (Control child in control.Controls)
            {
                resources.ApplyResources(child, child.Name);
                Loading(child, resources);
            }
        }

        /// <summary>
        /// Applies any strip item (a separator, text box or combo box too) and walks the
        /// DropDownItems of menu items recursively, so submenus at every level are re-localized.
        /// </summary>
        static void Loading(ToolStripItem item, ComponentResourceManager resources)
        {
            if (item != null)
            {
                resources.ApplyResources(item, item.Name);

                ToolStripMenuItem tsmi = item as ToolStripMenuItem;
                {
                    if (tsmi != null && tsmi.DropDownItems.Count > 0)
                    {
                        foreach (ToolStripItem subItem in tsmi.DropDownItems)
                        {
                            Loading(subItem, resources);
                        }
                    }
                }
            }

        }
    }
}

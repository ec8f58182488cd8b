/*
 * Drives an add-or-edit dialog for a custom file filter, which is a name plus an extension string
 * kept in the filter file at DatabaseAccess.GetFilterPath(). The constructor fixes the mode and
 * remembers the original filter name. The load command fills ObjFilter, either blank or from the
 * file. The save command checks both fields, then adds or renames through FileFilter and closes
 * the dialog.
 */
using System;
using System.Windows.Input;
using System.Collections.ObjectModel;
using FENSAVEX.Core;
using FENSAVEX.Models;
using System.Windows;
using FENSAVEX.ViewModels.Base;

namespace FENSAVEX.ViewModels
{
    class CustomFilterViewModel : ViewModelBase
    {
        /// <summary>
        /// Called after every successful save, so the owner must assign it before the save command
        /// can run.
        /// </summary>
        public Action CloseAction { get; set; } 

        private bool isAdd = false;

        private readonly ICommand onSaveCommand;

        public ICommand OnSaveCommand
        {
            get
            {
                return onSaveCommand;
            }
        }

        /// <summary>
        /// filterName is kept as OrgFilterName only when it is non-empty; in edit mode that name is
        /// what load reads from and what rename starts from.
        /// </summary>
        public CustomFilterViewModel(bool isAdd, string filterName)
        {
            this.isAdd = isAdd;

            onSaveCommand = new RelayCommand(Save_ExecCommand);

            onLoadCommand = new RelayCommand(Load_ExecCommand);

            objFilter = new FilterModel();

            if (!string.IsNullOrEmpty(filterName))
            {
                this.ObjFilter.OrgFilterName = filterName;
            }
        }

        private readonly ICommand onLoadCommand;

        public ICommand OnLoadCommand
        {
            get
            {
                return onLoadCommand;
            }
        }

        private FilterModel objFilter;

        public FilterModel ObjFilter
        {
            get
            {
                return objFilter;
            }
            set
            {
                objFilter = value;
            }
        }

        private void Save_ExecCommand(object sender)
        {
            string file = DatabaseAccess.GetFilterPath();

            // An empty name or an empty extension shows the same message and returns, leaving the
            // dialog open with nothing written.
            if (ObjFilter.FilterName == "")
            {
                MessageBox.Show(Localize.GetStr("Filter_EmptyInputMsg"), Localize.GetStr("Err"), MessageBoxButton.OK, MessageBoxImage.Hand);

                return;
            }

            if (ObjFilter.FilterExtension == "")
            {
                MessageBox.Show(Localize.GetStr("Filter_EmptyInputMsg"), Localize.GetStr("Err"), MessageBoxButton.OK, MessageBoxImage.Hand);

                return;
            }

            if (isAdd)
            {
                FileFilter newFilter = new FileFilter();

                string[] allFilter = FileFilter.LoadFilters(file);

                // Any result other than -1 counts as an existing filter of that name, and the add
                // is refused; this check runs only in add mode.
                if (FileFilter.ValidateName(allFilter, ObjFilter.FilterName) != -1)       // exist
                {
                    MessageBox.Show(string.Format(Localize.GetStr("Filter_SameNameMsg"), ObjFilter.FilterName), Localize.GetStr("Err"), MessageBoxButton.OK, MessageBoxImage.Hand);

                    return;
                }

                newFilter.AddCustomFilter(ObjFilter.FilterName, ObjFilter.FilterExtension, file);
            }
            else
            {
                // Edit mode renames from the name captured at construction, with the new extension
                // string; no filter file path is passed here, unlike AddCustomFilter.
                FileFilter.RenameFilter(ObjFilter.OrgFilterName, ObjFilter.FilterName, objFilter.FilterExtension);
            }

            this.CloseAction();

        }

        private void Load_ExecCommand(object sender)
        {
            if (isAdd)
            {
                ObjFilter.FilterName = "";
                ObjFilter.FilterExtension = "";
            }
            else
            {
                // The original filter's extensions are read from the filter file and joined back
                // into one editable string.
                ObjFilter.FilterName = ObjFilter.OrgFilterName;

                FileFilter filter = new FileFilter();

                filter.LoadFilter(ObjFilter.FilterName, DatabaseAccess.GetFilterPath());

                ObjFilter.FilterExtension = filter.FormFileExtensionString(filter.fileExtensions);
            }

            // The whole ObjFilter is announced as changed after its fields are set, so bindings
            // re-read every field at once.
            this.OnPropertyChanged("ObjFilter");
        }
    }
}

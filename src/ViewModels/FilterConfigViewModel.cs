/*
 * Backs the filter management dialog. It lists saved filter names and deletes the selected one
 * from storage and from the list. It can also open the edit form for the selected filter. The list
 * is loaded in the constructor and again by the load command. The two localized built-in names are
 * always left out, so they can never be selected, edited or deleted here. Selection drives
 * IsFilterSelected, which the delete and edit actions also guard on through their empty checks.
 */
namespace FENSAVEX.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Input;
    using FENSAVEX.Core;
    using FENSAVEX.GUI;
    using FENSAVEX.ViewModels.Base;

    internal class FilterConfigViewModel : ViewModelBase
    {
        private string selectedFilter;
        private readonly ICommand deleteCommand;
        private readonly ICommand onLoadCommand;
        private readonly ICommand onEditCommand;

        public Action CloseAction { get; set; }

        private ObservableCollection<string> filterList = new ObservableCollection<string>();

        public FilterConfigViewModel()
        {
            this.deleteCommand = new RelayCommand(this.DeleteCommand_Exec);
            this.onLoadCommand = new RelayCommand(this.Load_ExecCommand);
            this.onEditCommand = new RelayCommand(this.Edit_ExecCommand);
            this.LoadFilterList();
        }

        public ObservableCollection<string> FilterList
        {
            get
            {
                return this.filterList;
            }

            set
            {
                this.filterList = value;
            }
        }

        public string SelectedFilter
        {
            get
            {
                return this.selectedFilter;
            }

            // Raises a change for IsFilterSelected, not for SelectedFilter itself, since the
            // derived flag is what changes with each selection.
            set
            {
                if (this.selectedFilter != value)
                {
                    this.selectedFilter = value;
                    this.OnPropertyChanged("IsFilterSelected");
                }
            }
        }

        public bool IsFilterSelected
        {
            get
            {
                if (!string.IsNullOrEmpty(this.SelectedFilter))
                {
                    return true;
                }

                return false;
            }
        }

        public ICommand OnLoadCommand
        {
            get
            {
                return this.onLoadCommand;
            }
        }

        public ICommand OnEditCommand
        {
            get
            {
                return this.onEditCommand;
            }
        }

        public ICommand OnDeleteCommand
        {
            get
            {
                return this.deleteCommand;
            }
        }

        /// <summary>
        /// Deletes the filter from storage first and then removes the first matching name from the
        /// list. The break is needed because removing an item during the foreach would throw on the
        /// next iteration.
        /// </summary>
        private void DeleteCommand_Exec(object sender)
        {
            if (!string.IsNullOrEmpty(this.SelectedFilter))
            {
                FileFilter.DelFilter(this.SelectedFilter);

                foreach (var filter in this.FilterList)
                {
                    if (filter == this.SelectedFilter)
                    {
                        this.FilterList.Remove(filter);
                        this.OnPropertyChanged("FilterList");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clears and refills the same collection from the stored filter names. Names equal to the
        /// localized "select filter" and "duplicates" strings are skipped. An empty store leaves an
        /// empty list.
        /// </summary>
        private void LoadFilterList()
        {
            var selectFilter = Localize.GetStr("Filter_SelectFilter");
            var duplicatesFilter = Localize.GetStr("Filter_Duplicates");

            var list = new List<string>();
            var filterArray = FileFilter.LoadFilters(DatabaseAccess.GetFilterPath());
            list.AddRange(filterArray);

            this.FilterList.Clear();
            foreach (var filter in list)
            {
                if (filter != selectFilter && filter != duplicatesFilter)
                {
                    this.FilterList.Add(filter);
                }
            }

            this.OnPropertyChanged("FilterList");
        }

        private void Load_ExecCommand(object sender)
        {
            this.LoadFilterList();
        }

        /// <summary>
        /// The parameter is used only as the owner window, so the modal edit form stays over it. A
        /// value that is not a Window is ignored, and the form opens without an owner.
        /// </summary>
        private void Edit_ExecCommand(object sender)
        {
            Window window = null;
            if (sender is Window)
            {
                window = sender as Window;
            }

            if (!string.IsNullOrEmpty(this.SelectedFilter))
            {
                var customFilterForm = new CustomFilterForm(false, this.SelectedFilter);
                customFilterForm.SetTitle("Edit Filter");

                if (window != null)
                {
                    customFilterForm.Owner = window;
                }

                customFilterForm.ShowDialog();
            }
        }
    }
}

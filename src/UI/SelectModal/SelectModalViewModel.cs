/*
 * Holds what the selection dialog binds to: its title, the options and the current selection.
 * SetOptions refills the existing options collection and clears the selection. Setting
 * SelectedIndex keeps SelectedItem in step, but setting SelectedItem directly leaves SelectedIndex
 * unchanged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PriteDor.Extension.MainThread.quickopen;

namespace PriteDor.Extension.UI.SelectModal
{
    /// <summary>
    /// SelectModal的ViewModel，负责数据绑定和业务逻辑
    /// </summary>
    public class SelectModalViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _title;
        /// <summary>
        /// 选择框标题
        /// </summary>
        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        private ObservableCollection<QuickPickItem> _options;
        /// <summary>
        /// 选项列表
        /// </summary>
        public ObservableCollection<QuickPickItem> Options
        {
            // The getter never returns null: a null backing field is replaced by a new, empty
            // collection, without raising PropertyChanged.
            get => _options ?? (_options = new ObservableCollection<QuickPickItem>());
            set
            {
                _options = value;
                OnPropertyChanged(nameof(Options));
            }
        }

        private QuickPickItem _selectedItem;
        /// <summary>
        /// 当前选中的项
        /// </summary>
        public QuickPickItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                // This setter has no equality check, so it raises PropertyChanged on every
                // assignment, and it does not update SelectedIndex.
                _selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }

        /// <summary>
        /// -1 means nothing is selected.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// 当前选中的项索引
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Assigning the current value raises nothing and leaves SelectedItem as it is.
                if (_selectedIndex != value)
                {
                    _selectedIndex = value;
                    OnPropertyChanged(nameof(SelectedIndex));

                    // An index outside the list, such as 5 with three options, is still stored,
                    // but SelectedItem becomes null.
                    if (_selectedIndex >= 0 && _selectedIndex < Options.Count)
                    {
                        SelectedItem = Options[_selectedIndex];
                    }
                    else
                    {
                        SelectedItem = null;
                    }
                }
            }
        }

        /// <summary>
        /// 设置选项列表
        /// </summary>
        /// <param name="options">选项列表</param>
        /// <param name="title">标题</param>
        public void SetOptions(List<QuickPickItem> options, string title = "请选择")
        {
            Title = title;
            // The same collection is cleared and refilled, so bindings to it follow through
            // collection notifications and Options never gets a new instance.
            Options.Clear();

            if (options != null)
            {
                foreach (var option in options)
                {
                    Options.Add(option);
                }
            }

            // 默认不选中任何项
            SelectedIndex = -1;
            // Needed in its own right: on a fresh view model the index is already -1, so the line
            // above changes nothing and would not clear SelectedItem.
            SelectedItem = null;
        }
    }
}

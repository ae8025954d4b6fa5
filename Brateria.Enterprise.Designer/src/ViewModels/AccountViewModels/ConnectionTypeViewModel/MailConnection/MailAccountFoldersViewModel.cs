/*
 * Builds a checkable tree of mail folders from slash-separated path strings and writes the checked
 * paths back to the account. RefreshFolders first rewrites the account's folder names through its
 * aliases. It then merges three sources into the top-level nodes: every available folder, selected
 * folders that are no longer available but the user chooses to keep, and stored folders. Finally
 * it checks the nodes that match the selected folders. Each node holds the path up to its own
 * level, and a "§§§" inside a segment is shown as a literal "/". Checking any node walks up to the
 * root, which rebuilds the account's selected list from every checked node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.AccountViewModels.ConnectionTypeViewModel.MailConnection;

public class MailAccountFolderItemViewModel : CheckedTreeViewItemViewModel
{
    private string _folder;

    private readonly int _lvl;
    /// <summary>
    /// _lvl must be set before UpdateChildren runs, because it decides which segment becomes the
    /// child. For example, "Inbox/Archived/2019" at level 0 gives Folder "Inbox" and builds
    /// children for "Inbox/Archived" and then "Inbox/Archived/2019". The path needs at least lvl+1
    /// segments, or fldrs[i] throws.
    /// </summary>
    public MailAccountFolderItemViewModel(TreeViewItemViewModel parent, string folder, int lvl) : base(parent)
    {
        _lvl = lvl;
        UpdateChildren(folder);
        string[] fldrs = folder.Split('/');
        for (int i = 0; i <= lvl; i++)
        {
            _folder = _folder + (i == 0 ? "" : "/") + fldrs[i];
        }
    }

    public string Folder
    {
        get => _folder;
        set
        {
            _folder = value; 
            OnPropertyChanged("Folder");
        }
    }


    /// <summary>
    /// The display name is this node's own segment, with "§§§" turned back into "/".
    /// </summary>
    public string FolderName => _folder.Split('/')[_lvl].Replace("§§§", "/");

    public string FolderNameUnfiltered => _folder.Split('/')[_lvl].Replace("§§§", "/");

    /* folderPath = 'Inbox/Archived/Year 2019' */
    protected internal void UpdateChildren(string folderPath)
    {
        // Does nothing when the path has no segment beyond this level. Otherwise it compares the
        // next segment with each child's FolderName, exactly and case-sensitively. It recurses
        // into the first matching child, or adds a new child, whose constructor builds the rest of
        // the chain. Example: a node "Inbox" at level 0 with child "Archived", given
        // "Inbox/Archived/2020", descends into "Archived", which then adds "2020".
        string[] fldrs = folderPath.Split('/');
        MailAccountFolderItemViewModel firstChild = null;
        if (fldrs.Length <= _lvl + 1) return;

        if (Children.Any(p => ((MailAccountFolderItemViewModel)p).FolderName.Equals(folderPath.Split('/')[_lvl + 1])))
        {
            firstChild = Children.First(p => ((MailAccountFolderItemViewModel)p).FolderName.Equals(folderPath.Split('/')[_lvl + 1])) 
                as MailAccountFolderItemViewModel;
            firstChild.UpdateChildren(folderPath);
        }
        else
        {
            Children.Add(new MailAccountFolderItemViewModel(this, folderPath, _lvl + 1));
        }
    }

    /// <summary>
    /// Collects paths depth-first: this node's path first if it is checked, then each child's
    /// results in order. Every child must be a MailAccountFolderItemViewModel, or the cast yields
    /// null and the call throws.
    /// </summary>
    public List<string> GetCheckedItems()
    {
        List<string> result = new List<string>();
        if (IsChecked)
            result.Add(_folder);
        foreach (TreeViewItemViewModel child in Children)
        {
            result.AddRange((child as MailAccountFolderItemViewModel).GetCheckedItems());
        }
        return result;
    }

    /// <summary>
    /// Any check change climbs parents until it reaches the root MailAccountFoldersViewModel, then
    /// rewrites the account's selection. A node with no such ancestor makes p null, and the loop
    /// throws.
    /// </summary>
    protected override void UpdateCheckState()
    {
        var p = Parent;
        while (!(p is MailAccountFoldersViewModel))
        {
            p = p.Parent;
        }
        (p as MailAccountFoldersViewModel).UpdateAccount();
    }
}

public class MailAccountFoldersViewModel: TreeViewItemViewModel
{
    private readonly BaseAccountSettings _account;
    private MailFolder _selectedFolder;
    private RadObservableCollection<MailAccountFolderItemViewModel> _folders;
    /// <summary>
    /// AddDefault decides whether RefreshFolders puts the default folder first. The account is kept
    /// so later refreshes and check changes read and write it.
    /// </summary>
    public MailAccountFoldersViewModel(BaseAccountSettings account, List<string> foldersList, bool addDefault)
    {
        _account = account;
        AddDefault = addDefault;
    }

    public MailFolder SelectedFolder
    {
        get => _selectedFolder;
        set
        {
            _selectedFolder = value;
            OnPropertyChanged("SelectedFolder");
        }
    }

    public bool AddDefault { get; set; }

    public RadObservableCollection<MailAccountFolderItemViewModel> Folders
    {
        get
        {
            if (_folders == null)
            {
                _folders = new RadObservableCollection<MailAccountFolderItemViewModel>();
            }

            return _folders;
        }
    }

    /// <summary>
    /// Clears the tree first, so each call rebuilds it from the account lists alone.
    /// </summary>
    public void RefreshFolders()
    {
        MailAccountFolderItemViewModel item = null;
        Folders.Clear();

        if (AddDefault)
        {
            Folders.Add(new MailAccountFolderItemViewModel(this, MailFolder.DefaultFolder, 0));
        }

        // Both folder lists are rewritten in place through the aliases before any node is built.
        // This way the tree and the check matching further down use the aliased names.
        for (int i = 0; i < _account.AllMailFolders.Count; i++)
        {
            _account.AllMailFolders[i] = _account.UpdateFolderNameByAlias(_account.AllMailFolders[i]);
        }
        for (int i = 0; i < _account.MailFolders.Count; i++)
        {
            _account.MailFolders[i] = _account.UpdateFolderNameByAlias(_account.MailFolders[i]);
        }
        _account.UpdateMailFolderAliases(_account);

        // Blank paths are skipped. Top-level nodes are matched by first segment without regard to
        // case, while deeper levels go through UpdateChildren's exact comparison.
        foreach (string f in _account.AllMailFolders.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            if (!Folders.Any(p =>
                    p.FolderName.Equals(f.Split('/')[0].Replace("§§§", "/"), StringComparison.InvariantCultureIgnoreCase)))
            {
                Folders.Add(new MailAccountFolderItemViewModel(this, f, 0));
            }
            else
            {
                item = Folders.First(p => p.FolderName.Equals(f.Split('/')[0].Replace("§§§", "/"),StringComparison.InvariantCultureIgnoreCase));
                item.UpdateChildren(f);
            }
        }

        // Loops over a copy because confirming a removal deletes from MailFolders. Removing from
        // the list while iterating it directly would throw.
        List<string> fList = _account.MailFolders.ToList();
        foreach (var f in fList)
        {
            if (!_account.AllMailFolders.Any(p => p.Equals(f, StringComparison.InvariantCultureIgnoreCase)))  // folder no longer available
            {
                // The same message is sent as an error and then asked as a confirmation. Declining
                // keeps the folder selected and adds it to the tree, so it can still be seen and
                // unchecked.
                MessageHandler.SendError.Invoke(string.Format(Resources.Message_RemoveMailFolder,f));
                if (MessageHandler.SendConfirm.Invoke(Resources.Message_Folders_Title,
                        string.Format(Resources.Message_RemoveMailFolder,f)))
                {
                    _account.MailFolders.Remove(f);
                }
                else
                {
                    if (!Folders.Any(p => p.FolderName.Equals(f.Split('/')[0].Replace("§§§", "/"), StringComparison.InvariantCultureIgnoreCase)))
                    {
                        Folders.Add(new MailAccountFolderItemViewModel(this, f, 0));
                    }
                    else
                    {
                        item = Folders.First(p => p.FolderName.Equals(f.Split('/')[0].Replace("§§§", "/"), StringComparison.InvariantCultureIgnoreCase));
                        item.UpdateChildren(f);
                    }
                }
            }
        }

        // Merges stored folders, using each distinct key once, so they appear in the tree even
        // when they are missing from the available list.
        var mf = _account.GetStoredMailFolders(_account, true);
        foreach (string f in mf.Select(p => p.Key).Distinct())
        {
            if (!Folders.Any(p => p.FolderName.Equals(f.Split('/')[0].Replace("§§§", "/"),
                    StringComparison.InvariantCultureIgnoreCase)))
            {
                Folders.Add(new MailAccountFolderItemViewModel(this, f, 0));
            }
            else
            {
                item = Folders.First(p => p.FolderName.Equals(f.Split('/')[0].Replace("§§§", "/"), StringComparison.InvariantCultureIgnoreCase));
                item.UpdateChildren(f);
            }
        }

        // For each selected path, walks its segments from the top-level nodes down, so
        // matchingFolder ends on the node for the last segment. For example, "Inbox/Archived"
        // finds "Inbox" and then its child "Archived", which gets checked.
        foreach (string rf in _account.MailFolders)
        {
            string[] folders = rf.Split('/');
            MailAccountFolderItemViewModel matchingFolder = null;
            var items = Folders.ToList();
            for (int j = 0; j < folders.Length; j++)
            {
                matchingFolder = items.FirstOrDefault(p => p.FolderName.Equals(folders[j].Replace("§§§", "/"), StringComparison.InvariantCultureIgnoreCase));
                items = matchingFolder?.Children.Select(p => p as MailAccountFolderItemViewModel).ToList();
            }

            if (matchingFolder != null)
                matchingFolder.IsCheckedNoTrigger = true;
        }
    }

    /// <summary>
    /// Replaces the selection completely with the checked paths, in top-level order and then
    /// depth-first within each node.
    /// </summary>
    protected internal void UpdateAccount()
    {
        _account.MailFolders.Clear();
        foreach (MailAccountFolderItemViewModel folder in Folders)
        {
            _account.MailFolders.AddRange(folder.GetCheckedItems());
        }
    }
}

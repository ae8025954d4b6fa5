using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

internal static class SelectionListOverviewIndex
{
    private static readonly MemoryCache Trees = new(new MemoryCacheOptions{SizeLimit=128*1024*1024});
    private static readonly MemoryCache Views = new(new MemoryCacheOptions{SizeLimit=64*1024*1024});
    private static readonly ConcurrentDictionary<string, Lazy<Task<Tree>>> Loading = new();
    /// <summary>
    /// Only one tree loads at a time, across all keys.
    /// </summary>
    private static readonly SemaphoreSlim LoadGate = new(1,1);
    private static readonly object ViewGate = new();
    private const string PageSql = """
WITH found AS MATERIALIZED (
  SELECT "Id","SelectionListSearchName" name FROM "DocumentFolders"
  WHERE "Id"=ANY(@ids) AND "InventoryAccessLabel"=ANY(@labels)
    AND (length(@search)=0 OR "SelectionListSearchName" LIKE @pattern)
), bounds AS (
  SELECT count(*)::int total,least(@page,greatest(1,ceil(count(*)/25.0)::int)) page FROM found
), page AS (
  SELECT "Id" FROM found ORDER BY name,"Id" LIMIT 25 OFFSET (SELECT (page-1)*25 FROM bounds)
), rows AS (
  SELECT f."Id",regexp_replace(rtrim(replace(f."RelativePath" COLLATE "C",chr(92),'/'),'/'),'^.*/','') AS "Name",
    f."RelativePath" AS "Path" FROM page p JOIN "DocumentFolders" f ON f."Id"=p."Id"
  ORDER BY f."SelectionListSearchName",f."Id"
), crumbs AS (
  SELECT "Id",regexp_replace(rtrim(replace("RelativePath" COLLATE "C",chr(92),'/'),'/'),'^.*/','') AS "Name"
  FROM "DocumentFolders" WHERE "Id"=ANY(@crumbs) AND "InventoryAccessLabel"=ANY(@labels)
  ORDER BY array_position(@crumbs,"Id")
)
SELECT jsonb_build_object('Items',coalesce((SELECT jsonb_agg(to_jsonb(r)) FROM rows r),'[]'::jsonb),
  'Total',(SELECT total FROM bounds),'Page',(SELECT page FROM bounds),
  'Breadcrumbs',coalesce((SELECT jsonb_agg(to_jsonb(c)) FROM crumbs c),'[]'::jsonb))::text
""";

    //small lightweight structure preventing storing column names for every row (as json), as this was one of the major causes for storage
    private readonly record struct Fact(int Folder,long? Collection,long Ready,long Processing,long Completed);

    //contains all counts per folder and total for the entire tree, as this must be queried for every request
    private struct Count
    {
        public long Ready,Processing,Completed;public long? Low,High;public bool Unnamed;
        public readonly long Total => Ready+Processing+Completed;

        //used for counting per aggregation (if your collection files are elsewhere than your main collection)
        public void Add(in Count other)
        {
            Ready+=other.Ready;Processing+=other.Processing;Completed+=other.Completed;
            // Low and High keep the smallest and largest collection id seen, so Low == High means
            // every counted fact shares one collection.
            if(other.Low is {} low&&(Low is not {} current||low<current))Low=other.Low;
            if(other.High is {} high&&(High is not {} currentHigh||high>currentHigh))High=other.High;
            Unnamed|=other.Unnamed;
        }
    }

    //stores the complete structure of the selectionlist(s)
    private sealed class Tree
    {
        public readonly Guid Generation=Guid.NewGuid();
        public Node[] Nodes=null!;
        public Dictionary<long,int> Index=null!;
        public string[] Labels=null!;
        public Fact[] Facts=null!;
        public int[] Order=null!;
        public Dictionary<long,string> Collections=null!;
        public bool Initialized;public bool Updating;
        public DateTime? CalculatedAt;
        /// <summary>
        /// This is an estimate in bytes for the cache size limit, not a measurement.
        /// </summary>
        public long Size=>Nodes.Length*80L+Facts.Length*56L+4096;
    }

    //contains aggregated counts after aggregating the above tree structure
    private sealed class View
    {
        public Count[] Counts=null!;public int[] Parents=null!,Children=null!;public bool[] Allowed=null!;
        public Count Total;public FolderOverviewCollection[] Collections=null!;
        public long Size=>Counts.Length*72L+4096;
    }

    private struct Node
    {
        public long Id;public int Parent,Label,FirstChild,NextSibling,Begin,End;
    }

    //gets the folder structure and aggregates this
    public static async Task<FolderBrowseResult> ReadAsync(SelectionListRepositoryAccess access,FolderBrowseRequest request,string? revision,CancellationToken ct)
    {
        // The key changes with the revision, so a new revision forces a fresh load.
        string treeKey=Hash(access.ConnectionString+"|"+revision);
        //Check cache with the Revision, so changed items invalidate. The invalid items will eventually be evicted automatically from memory when they expire.
        if(!Trees.TryGetValue(treeKey,out Tree?tree))
            tree=await Loading.GetOrAdd(treeKey,_=>new Lazy<Task<Tree>>(()=>Load(access.ConnectionString,treeKey),LazyThreadSafetyMode.ExecutionAndPublication)).Value.WaitAsync(ct);
        // Generation keeps views of a reloaded tree apart. Labels are sorted so the same label set
        // in any order shares one entry.
        string viewKey=Hash(System.Text.Json.JsonSerializer.Serialize(new{tree.Generation,Labels=access.Labels.OrderBy(x=>x,StringComparer.Ordinal),request.CollectionId}));

        View view;
        //lock while updating the View, as this can be called multiple times concurrently
        lock(ViewGate)
            if(!Views.TryGetValue(viewKey,out view!))
                Views.Set(viewKey,view=Aggregate(tree,access.Labels,request.CollectionId),new MemoryCacheEntryOptions{Size=view.Size,AbsoluteExpirationRelativeToNow=TimeSpan.FromSeconds(30)});

        //Checks for available folders. If the current user does not have access to this folder, it will not be available (as you're not authorized to get the contents of this folder).
        int root=-1;if(request.FolderId is {} folder&&(!tree.Index.TryGetValue(folder,out root)||!view.Allowed[root]))throw new UnauthorizedAccessException("Geen toegang tot deze map.");
        string search=(request.Search??"").Trim().ToLowerInvariant();
        var candidates=new List<long>();
        // Without a search only the visible direct children of the root are listed; Parents holds
        // the nearest allowed ancestor, so folders under hidden folders move up a level. With a
        // search the whole subtree qualifies through the Begin/End range. Empty folders are never
        // listed.
        for(var i=0;i<tree.Nodes.Length;i++)if(i!=root&&view.Allowed[i]&&view.Counts[i].Total!=0&&(search.Length==0?view.Parents[i]==root:root<0||tree.Nodes[i].Begin>=tree.Nodes[root].Begin&&tree.Nodes[i].Begin<tree.Nodes[root].End))candidates.Add(tree.Nodes[i].Id);
        // Hidden ancestors are left out of the breadcrumbs.
        var crumbs=new List<long>();for(var id=root;id>=0;id=tree.Nodes[id].Parent)if(view.Allowed[id])crumbs.Add(tree.Nodes[id].Id);
        crumbs.Reverse();
        
        await using var connection=new NpgsqlConnection(access.ConnectionString);await connection.OpenAsync(ct);
        await using var command=new NpgsqlCommand(PageSql,connection);
        command.Parameters.AddWithValue("ids",candidates.ToArray());command.Parameters.AddWithValue("crumbs",crumbs.ToArray());
        command.Parameters.AddWithValue("labels",access.Labels);command.Parameters.AddWithValue("search",search);
        // Searches shorter than 3 characters match as a prefix and longer ones anywhere.
        // Backslash, % and _ are escaped for LIKE; "a_b" becomes "%a\_b%".
        command.Parameters.AddWithValue("pattern",(search.Length<3?"":"%")+search.Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_")+"%");command.Parameters.AddWithValue("page",request.Page);
        var result=System.Text.Json.JsonSerializer.Deserialize<FolderBrowseResult>((string)(await command.ExecuteScalarAsync(ct))!)!;
        //enrich result with the cached aggregated view
        result.Items=result.Items.Select(row=>{var index=tree.Index[row.Id];var count=view.Counts[index];var collection=count.Low==count.High?count.Unnamed&&count.High is not null?"Meerdere collecties":count.High is {} value?tree.Collections.GetValueOrDefault(value,"Verwijderde collectie"):"Geen collectie":"Meerdere collecties";return row with{Ready=count.Ready,Processing=count.Processing,Completed=count.Completed,Collection=collection,Children=view.Children[index]};}).ToList();
        var totals=root<0?view.Total:view.Counts[root];result.Totals=new(totals.Ready,totals.Processing,totals.Completed);result.Collections=[.. view.Collections];result.Initialized=tree.Initialized;result.CalculatedAt=tree.CalculatedAt;result.Updating=tree.Updating;return result;
    }

    //Loads the complete tree structure
    //This is done with a Lazy approach, as gettig this structure is very heavy. When this structure is requested, it will wait for this to finish instead of spawning multiple tasks for one tree.
    private static async Task<Tree> Load(string connectionString,string key)
    {
        //timeout for the getting of the structure, to prevent stalling the application
        using var lifetime=new CancellationTokenSource(TimeSpan.FromSeconds(30));var ct=lifetime.Token;
        bool acquired=false;
        try
        {
            await LoadGate.WaitAsync(ct);acquired=true;
            await using var connection=new NpgsqlConnection(connectionString);await connection.OpenAsync(ct);
            // RepeatableRead makes all four result sets come from one snapshot, so statistics
            // match the folders read.
            await using var tx=await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
            await using var command=new NpgsqlCommand("""
SELECT "Id","ParentDocumentFolderId","InventoryAccessLabel" FROM "DocumentFolders";
SELECT "FolderId","CollectionId","Ready","Processing","Completed" FROM "SelectionListFolderStatistics";
SELECT "Id","Name" FROM "Collections";
SELECT "Initialized","CalculatedAt",EXISTS(SELECT 1 FROM "SelectionListFolderChanges") FROM "SelectionListProjectionState";
""",connection,tx);
            await using var reader=await command.ExecuteReaderAsync(ct);
            var nodes=new List<Node>();var parents=new List<long?>();var labels=new List<string>();var labelIndex=new Dictionary<string,int>(StringComparer.Ordinal);var index=new Dictionary<long,int>();var facts=new List<Fact>();var collections=new Dictionary<long,string>();
            while(await reader.ReadAsync(ct))
            {
                var label=reader.IsDBNull(2)?"":reader.GetString(2);if(!labelIndex.TryGetValue(label,out var labelId)){labelIndex[label]=labelId=labels.Count;labels.Add(label);}
                var id=reader.GetInt64(0);index.Add(id,nodes.Count);nodes.Add(new(){Id=id,Label=labelId,Parent=-1,FirstChild=-1,NextSibling=-1});parents.Add(reader.IsDBNull(1)?null:reader.GetInt64(1));
            }
            await reader.NextResultAsync(ct);while(await reader.ReadAsync(ct))if(index.TryGetValue(reader.GetInt64(0),out var folder))facts.Add(new(folder,reader.IsDBNull(1)?null:reader.GetInt64(1),reader.GetInt64(2),reader.GetInt64(3),reader.GetInt64(4)));
            await reader.NextResultAsync(ct);while(await reader.ReadAsync(ct))collections[reader.GetInt64(0)]=reader.GetString(1);
            // Updating reports whether any folder change is still queued.
            await reader.NextResultAsync(ct);await reader.ReadAsync(ct);
            var tree=new Tree{Nodes=[.. nodes],Index=index,Labels=[.. labels],Facts=[.. facts],Collections=collections,Initialized=reader.GetBoolean(0),CalculatedAt=reader.IsDBNull(1)?null:reader.GetDateTime(1),Updating=reader.GetBoolean(2)};

            //sorting the structure for faster traversar
            BuildOrder(tree,parents);Trees.Set(key,tree,new MemoryCacheEntryOptions{Size=tree.Size,AbsoluteExpirationRelativeToNow=TimeSpan.FromSeconds(30)});return tree;
        }
        finally {
            // Removing the entry lets a failed load be retried. A successful tree is already in
            // Trees by then.
            if(acquired)LoadGate.Release();Loading.TryRemove(key,out _);
        }
    }

    // Order makes sure:
    // - Order[node.Begin..node.End] is the subtree of a node, so "Testen" will only get Testen, not the following folder "Testen 2"
    // - aggregation becomes fast, as a subfolder will always come after its main folder
    private static void BuildOrder(Tree tree,List<long?> parents)
    {
        // Children are linked by head insertion, in reverse row order. A parent id that is not
        // loaded makes the folder a root.
        var nodes=tree.Nodes;for(var i=0;i<nodes.Length;i++)if(parents[i] is {} parent&&tree.Index.TryGetValue(parent,out var parentIndex)){nodes[i].Parent=parentIndex;nodes[i].NextSibling=nodes[parentIndex].FirstChild;nodes[parentIndex].FirstChild=i;}
        var order=new List<int>(nodes.Length);var stack=new Stack<(int node,int depth,bool exit)>();
        for(var i=0;i<nodes.Length;i++)if(nodes[i].Parent<0)stack.Push((i,0,false));
        while(stack.TryPop(out var item))
        {
            // The exit marker is pushed before the children, so End is set only after all
            // descendants are numbered. With A holding B and C: A=[0,3), B=[1,2), C=[2,3).
            if(item.exit){nodes[item.node].End=order.Count;continue;}
            if(item.depth>=1000)throw new InvalidOperationException("De mapstructuur is te diep.");
            nodes[item.node].Begin=order.Count;order.Add(item.node);stack.Push((item.node,item.depth,true));
            for(var child=nodes[item.node].FirstChild;child>=0;child=nodes[child].NextSibling)stack.Push((child,item.depth+1,false));
        }
        // Nodes in a cycle have no root and are never reached, so the count falls short.
        if(order.Count!=nodes.Length)throw new InvalidOperationException("De mapstructuur bevat een kringverwijzing.");
        tree.Order=[.. order];
    }

    //This function is responsible for summing the amount of files. Each folder gets its own counts, for each parent folder we sum these.
    private static View Aggregate(Tree tree,string[] labels,long? collection)
    {
        // Blank labels, including null labels stored as "", are never allowed.
        var allowedLabel=tree.Labels.Select(x=>!string.IsNullOrWhiteSpace(x)&&labels.Contains(x,StringComparer.Ordinal)).ToArray();
        var view=new View{Counts=new Count[tree.Nodes.Length],Parents=new int[tree.Nodes.Length],Children=new int[tree.Nodes.Length],Allowed=new bool[tree.Nodes.Length]};
        var collections=new HashSet<long>();
        
        //determines which folders are allowed and the nearest allowed parent of each folder
        foreach(var i in tree.Order)
        {
            // Order puts parents first, so the parent's nearest allowed ancestor is already known.
            var node=tree.Nodes[i];view.Allowed[i]=allowedLabel[node.Label];view.Parents[i]=node.Parent<0?-1:view.Allowed[node.Parent]?node.Parent:view.Parents[node.Parent];
        }

        //counts the total ready/procesing/completed counts //first sum (loop is on Facts, which is like select sum * group by)
        foreach(var item in tree.Facts)
        {
            if(!view.Allowed[item.Folder]||item.Ready+item.Processing+item.Completed==0)continue;
            // Collections are gathered before the collection filter, so the list keeps every
            // collection of the visible folders while one is selected.
            if(item.Collection is {} value)collections.Add(value);
            
            //only process the collection in the filter, if filter is on a collection
            if(collection is not null&&item.Collection!=collection)continue;
            var count=new Count{Ready=item.Ready,Processing=item.Processing,Completed=item.Completed,Low=item.Collection,High=item.Collection,Unnamed=item.Collection is null};
            view.Counts[item.Folder].Add(count);view.Total.Add(count);
        }

        //second summ //aggregate the subfolder sums into their main folders
        for(var x=tree.Order.Length-1;x>=0;x--)
        {
            // Walking Order backwards completes every child before its parent. Counts also pass
            // through hidden folders, so documents in a visible descendant reach the visible
            // ancestor.
            var i=tree.Order[x];var parent=tree.Nodes[i].Parent;if(parent>=0)view.Counts[parent].Add(view.Counts[i]);if(view.Allowed[i]&&view.Counts[i].Total>0&&view.Parents[i]>=0)view.Children[view.Parents[i]]++;
        }
        view.Collections=[.. collections.Where(tree.Collections.ContainsKey).Select(id=>new FolderOverviewCollection(id,tree.Collections[id])).OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase).ThenBy(x=>x.Id)];return view;
    }

    private static string Hash(string input)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
}

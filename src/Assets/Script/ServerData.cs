/*
 * Builds the adventure group, category and adventure hierarchy from resource tables fetched by
 * GetResources, and hides any entry whose term_hash lacks a "visible" value of "show". The
 * builders number categories and adventures from 1 by row position, and their Init reads row no -
 * 1 of the parent's table. Groups instead find their row by matching the "no" column. Each static
 * builder creates one object per table row and keeps only the visible ones, and an adventure
 * builds its dungeon list on first access and reuses it afterwards.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class ServerAdventure : Adventure
{
    public ServerAdventure(ServerAdventureCategory category, int lno) : base(category, lno)
    {
    }

    protected override void Init()
    {
        var res = GetResources(category.group.no, category.no);
        // Row index is no - 1, matching the i + 1 numbering used by GetAdventures.
        hash = res.Hash(no - 1);
    }
    
    static public List<Adventure> GetAdventures(ServerAdventureCategory category)
    {
        var res = GetResources(category.group.no, category.no);
        var result = new List<Adventure>();
        for (int i = 0; i < res.Length; ++i) {
            var adventure = new ServerAdventure(category, i + 1);
            if (!adventure.can_show)
                continue;

            result.Add(adventure);
        }
        return result;
    }
    
    public override bool can_show {
        get {
            // A missing term_hash counts as hidden; otherwise only the exact string "show" makes
            // the entry visible.
            if (term_hash == null)
                return false;

            return term_hash["visible"] == "show";
        }
    }

    public override List<Dungeon> dungeons {
        get {
            // Built once on first read and cached in _dungeons for later reads.
            if (_dungeons == null) {
                _dungeons = ServerDungeon.MakeDungeons(this);
            }
            return _dungeons;
        }
    }
}

public class ServerAdventureCategory : AdventureCategory
{
    public ServerAdventureCategory(ServerAdventureGroup group, int lno) : base(group, lno)
    {
    }

    protected override void Init()
    {
        var res = GetResources(group.no);
        hash = res.Hash(no - 1);
    }

    public static List<AdventureCategory> GetAdventureCategorys(ServerAdventureGroup group)
    {
        var result = new List<AdventureCategory>();
        var res = GetResources(group.no);
        for (int i = 0; i < res.Count; ++i) {
            var category = new ServerAdventureCategory(group, i + 1);
            if (!category.can_show)
                continue;
            
            result.Add(category);
        }

        return result;
    }

    public override bool can_show {
        get {
            if (term_hash == null)
                return false;

            return term_hash["visible"] == "show";
        }
    }
}

public class ServerAdventureGroup : AdventureGroup
{
    public ServerAdventureGroup(int lno) : base(lno)
    {
    }
    
    public override bool can_show {
        get {
            if (term_hash == null)
                return false;
            
            return term_hash["visible"] == "show";
        }
    }

    protected override void Init()
    {
        // Finds the row whose "no" column equals this group's number rather than using its
        // position; with no match, hash is left unchanged.
        ResourceStrings res = GetResources(1);
        ResourceHash target = new ResourceHash();
        target["no"] = no.ToString();
        ResourceStrings ans = res.Select(target);
        if( 0 < ans.Count) {
            hash = ans[0];
        }
    }
    
    public static List<AdventureGroup> AdventureGroups()
    {
        var result = new List<AdventureGroup>();
        ResourceStrings res = GetResources(1);
        for (int i = 0; i < res.Length; ++i) {
            ResourceHash hash = res.Hash(i);
            // Takes the group number from the row's "no" column, so group numbers need not follow
            // row order.
            var group = new ServerAdventureGroup(hash.Int("no"));

            if( ! group.can_show ){
                continue;
            }
            
            result.Add(group);
        }
        return result;
    }
}

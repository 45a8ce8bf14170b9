/*
 * Builds the dungeons of a server-delivered adventure from a cached text file in the serverterms
 * directory, named by the adventure's group, category and adventure numbers. MakeDungeons creates
 * one dungeon per row, numbered from 1, and Init maps that number back to the zero-based row; both
 * share a one-entry cache that is reread only when the numbers change.
 */
using UnityEngine;
using System.Collections.Generic;

public class ServerDungeon : Dungeon {
	static ResourceStrings resource_datas;
	public ServerDungeon(ServerAdventure adventure, int lno) : base(adventure, lno) {
	}

	static int resource_group_no = -1;
	static int resource_category_no = -1;
	static int resource_adventure_no = -1;
	static ResourceStrings GetResources(int group_no, int category_no, int adventure_no) {
		if(resource_datas == null ||
			resource_group_no != group_no ||
			resource_category_no != category_no ||
			resource_adventure_no != adventure_no) {
			// A missing file yields an empty set, so MakeDungeons returns no dungeons rather than
			// failing.
			var data = (string)SavePath.DeSerialize("dungeons"+group_no+"_"+category_no+"_"+adventure_no+".txt", ServerData.SERVER_TERMS_PATH);
			if(data != null) {
				resource_datas = ResourceStrings.Parse(data);
			} else {
				resource_datas = new ResourceStrings(new List<ResourceHash>());
			}
			resource_group_no = group_no;
			resource_category_no = category_no;
			resource_adventure_no = adventure_no;
		}
		return resource_datas;
	}
	protected override void Init() {
		var rss = GetResources(this.adventure.category.group.no, this.adventure.category.no, this.adventure.no);
		// Dungeon numbers start at 1 while rows start at 0, so dungeon 1 reads row 0.
		hash = rss.Hash(no - 1);
    }
    public static List<Dungeon>MakeDungeons(ServerAdventure adventure) {
		var rss = GetResources(adventure.category.group.no, adventure.category.no, adventure.no);
		var dungeons = new List<Dungeon>();
		for(int i=0; i<rss.Length; i++) {
			var dungeon = new ServerDungeon(adventure, i + 1);
			dungeons.Add(dungeon);
        }
		return dungeons;
	}
}

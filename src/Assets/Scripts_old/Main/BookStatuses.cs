/*
 * Keeps the collection book: one best-known Status per number, a bitset of owned numbers, and the
 * bingo lines of each 5×5 page of 25 numbers. When Add records a new ownership, it calls CheckPage
 * to recompute that page's lines. BingoFlgs compares those lines with the ones already marked as
 * checked, so only new lines are reported. Save and Load write the dictionary and one packed int
 * list, which must be read back in the same order.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class BookStatuses : Dictionary<int, Status>
{
	public const int LINE_SIZE = 5;
	public const int PAGE_LIST_NUM = 25;

	//既に持っているステータスのフラグ群
	List<int> haves = new List<int>();
	//図鑑の特定ページ(５枚×５枚)の確認済みビンゴ列のフラグ群
	List<int> checked_pages = new List<int>();

	//図鑑の特定ページ(５枚×５枚)のビンゴ列の揃ったフラグ群
	List<int> pages = new List<int>();
	public BookStatuses ()
	{
	}

	/// <summary>
	/// Returns true only when haved is true. A status that stays unowned keeps the higher exp and
	/// sp_lv but returns false, and a null status returns false. An owned entry passed with haved
	/// false is left unchanged.
	/// </summary>
	public bool Add(Status status, bool haved)
	{
		if (status == null) {
			return false;
		}
		if (ContainsKey(status.no)) {
			//持っていたら
			if (Haved(status.no)) {
				//持った場合
				if (haved) {
					//今回持ったステータスよりも良かったら更新
					if (this[status.no].exp < status.exp)
						this[status.no].exp = status.exp;
					if (this[status.no].sp_lv < status.sp_lv)
						this[status.no].sp_lv = status.sp_lv;
					return true;
				}
			} else {
				if (haved) {
					var newstatus = new Status(status.no);
					//レベルアップしているかもしれないのでレベル、スキルレベルを設定
					newstatus.exp = status.exp;
					newstatus.sp_lv = status.sp_lv;
					this[status.no] = newstatus;
					SetHaved(status.no, haved);
					// Numbers are 1-based, so number 26 lands on page 1.
					CheckPage((status.no - 1) / PAGE_LIST_NUM);
					return true;
				} else {
					//今持っていないステータスだった場合
					//一番最初に図鑑で得た最強のステータスよりも強かったら
					if (this[status.no].exp < status.exp){
						this[status.no].exp = status.exp;
					}
					if (this[status.no].sp_lv < status.sp_lv){
						this[status.no].sp_lv = status.sp_lv;
					}
				}
			}
		} else {
			var newstatus = new Status(status.no);
			newstatus.exp = status.exp;
			newstatus.sp_lv = status.sp_lv;
			this[newstatus.no] = newstatus;
			//レベルアップしているかもしれないのでレベル、スキルレベルを設定
			SetHaved(newstatus.no, haved);
			if (haved)
				CheckPage((newstatus.no - 1) / PAGE_LIST_NUM);
			return haved;
		}
		return false;
	}

	public bool Haved(int no)
	{
		// The bit for number no is bit (no-1)%32 of word (no-1)/32, so number 40 is word 1, bit 7.
		// Words past the end of the list read as not owned.
		int n = (no - 1);
		int h_idx = n / 32;
		if (haves.Count <= h_idx)
			return false;
		return (haves[h_idx] & (1 << ((n) % 32))) != 0;

	}

	public void SetHaved(int no, bool haved)
	{
		int n = (no - 1);
		int h_idx = n / 32;
		// Grows the list with zero words until the target word exists.
		while (haves.Count <= h_idx) {
			haves.Add(0);
		}
		if (haved) {
			haves [h_idx] |= (1 << (((n) % 32)  & 31));
		} else {
			haves [h_idx] &= ~(1 << (((n) % 32)  & 31));
		}
	}

	public void SetCheckedBingoFlg(int page_idx, int line_idx)
	{
		while (checked_pages.Count <= page_idx) {
			checked_pages.Add(0);
		}
		checked_pages[page_idx] |= (1 << (line_idx & 31));
	}

	/// <summary>
	/// Returns the bingo bits not yet marked by SetCheckedBingoFlg, or 0 when the page has no
	/// record.
	/// </summary>
	public int BingoFlgs(int page_idx)
	{
		if (pages.Count <= page_idx)
			return 0;
		var bingos = pages [page_idx];
		var checkeds = 0;
		if (page_idx < checked_pages.Count) {
			checkeds = checked_pages [page_idx];
		}
		if (bingos != checkeds)
			return bingos & ~checkeds;
		return 0;
	}

	public int BingoCount(int page_idx)
	{
		var cnt = 0;
		var flgs = BingoFlgs(page_idx);
		// There are twelve line bits: five columns, five rows and two diagonals.
		for (var i = 0; i < (LINE_SIZE * 2 + 2); i++) {
			if ((flgs & (1 << i)) != 0) {
				cnt++;
			}
		}			
		return cnt;
	}

	public int CheckedBingoCount(int page_idx)
	{
		if (checked_pages.Count <= page_idx)
			return 0;
		var flgs = checked_pages [page_idx];
		var cnt = 0;
		for (var i = 0; i < (LINE_SIZE * 2 + 2); i++) {
			if ((flgs & (1 << i)) != 0) {
				cnt++;
			}
		}	
		return cnt;
	}

	public int BingoCount()
	{
		var cnt = 0;
		for (var i = 0; i < pages.Count; i++) {
			cnt += BingoCount(i);
		}
		return cnt;
	}

	public int CheckedBingoCount()
	{
		var cnt = 0;
		for (var i = 0; i < checked_pages.Count; i++) {
			cnt += CheckedBingoCount(i);
		}
		return cnt;
	}

	/// <summary>
	/// Number k+1 sits at row j, column i of the page, with k = page_idx*25 + j*5 + i. Bits 0–4 are
	/// full columns, 5–9 full rows, 10 the diagonal from the top left and 11 the one from the top
	/// right. The result replaces the stored flags for the page.
	/// </summary>
	public int CheckPage(int page_idx) 
	{
		var flg = true;
		int bingo_flg = 0;
		int idx = (page_idx) * PAGE_LIST_NUM;
		for (int i = 0; i < LINE_SIZE; i++) {
			flg = true;
			for (int j = 0; j < LINE_SIZE; j++) {
				var k = idx + j * LINE_SIZE + i;
				if (!Haved(k+1)) {
					flg = false;
					break;
				}
			}
			if (flg) {
				bingo_flg |= (1 << (i & 31));
			}
		}

		for (int j = 0; j < LINE_SIZE; j++) {
			flg = true;
			for (int i = 0; i < LINE_SIZE; i++) {
				var k = idx + j * LINE_SIZE + i;
				if (!Haved(k+1)) {
					flg = false;
					break;
				}
			}
			if (flg) {
				bingo_flg |= (1 << ((j + LINE_SIZE) & 31));
			}
		}

		flg = true;
		for (int j = 0; j < LINE_SIZE; j++) {
			var k = idx + j * LINE_SIZE + j;
			if (!Haved(k+1)) {
				flg = false;
				break;
			}
		}
		if (flg) {
			bingo_flg |= (1 << 10);
		}
		flg = true;
		for (int j = 0; j < LINE_SIZE; j++) {
			var k = idx + j * LINE_SIZE + (LINE_SIZE - j - 1);
			if (!Haved(k+1)) {
				flg = false;
				break;
			}
		}
		if (flg) {
			bingo_flg |= (1 << 11);
		}
		while (pages.Count <= page_idx) {
			pages.Add(0);
		}
		pages[page_idx] = bingo_flg;
		return bingo_flg;
	}

	public void Save()
	{
		var list = new List<Status>();
		foreach (var item in this) {
			list.Add(item.Value);
		}
		SavePath.Serialize("bookstatuses", list);
		var _list = new List<int>();
		foreach (var lst in haves) {
			_list.Add(lst);
		}
		// Layout: haves count, haves words, page count, page flags, then one checked word per
		// page, with 0 where none was set.
		_list.Insert(0, _list.Count);
		_list.Add(pages.Count);
		for(int i = 0;i < pages.Count;i++){
			_list.Add(pages[i]);
		}
		for(int i = 0;i < pages.Count;i++){
			if(checked_pages.Count <= i){
				_list.Add(0);
			}else{
				_list.Add(checked_pages[i]);
			}
		}		
		SavePath.Serialize("bookstatusehaves", _list);
	}


	public void Load()
	{
		var list = (List<Status>)SavePath.DeSerialize("bookstatuses");
		if (list != null) {
			base.Clear();
			for (int i = 0; i < list.Count; i++) {
				// Uses the dictionary's own Add(key, value), so entries go in as saved, without
				// the ownership logic.
				Add(list[i].no, list[i]);
			}
		}
		var _list = (List<int>)SavePath.DeSerialize("bookstatusehaves");
		if(_list != null){
			if (0 < _list.Count) {
				haves.Clear();
				pages.Clear();
				checked_pages.Clear();

				var index = 0;
				var cnt = _list[index];
				index++;
				for (var i = 0; i < cnt; i++) {
					haves.Add(_list[index++]);
				}
				var bng_cnt = _list[index++];
				for (var i = 0; i < bng_cnt; i++) {
					pages.Add(_list[index++]);
				}
				// checked_pages is rebuilt to the same length as pages, matching Save.
				for (var i = 0; i < bng_cnt; i++) {
					checked_pages.Add(_list[index++]);
				}			
			}
		}
	}

	public void Reset()
	{
		// Clears the dictionary as well as the three flag lists, then saves the empty state.
		Clear();
		haves.Clear();
		pages.Clear();
		checked_pages.Clear();
		Save();	
	}
}

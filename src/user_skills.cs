/*
 * Defines passive skills read from the "pskills" table by 1-based number. The table comes from
 * "pskills.txt" stored under "serverterms" when present, else from the bundled "pskills" resource,
 * and is cached until ClearResourceStrings.
 */
using UnityEngine;
using ICSharpCode.SharpZipLib.GZip;

public class PSkill : Skill
{
	private const string			RESOURCE_DATA = "pskills";
	public	PSkill(int lno) : base(lno)
	{
		no = lno;
		var	datas = GetResourceStrings();
		// Skill numbers start at 1, so row no - 1 is read.
		hash = datas.Hash(no - 1);
	}

	public static int	Length { get {
			return GetResourceStrings().Length;
		}
	}

	public struct	UnitVal
	{
		public int	val;
		public	bool percent;

		public UnitVal(int lval, bool lpercent)
		{
			val = lval;
			percent = lpercent;
		}
	}

	public struct	Result
	{
		public string	key;
		public int		aval;
		public float	pval;
		public int		dst_idx;
		
		public Result(string key)
		{
			this.key = key;
			this.aval = 0;
			this.pval = 1;
			this.dst_idx = -1;
		}
		public float	Calc(float val)
		{
			// Adds then multiplies: val 100, aval 20, pval 1.5 gives 180; the constructor's
			// defaults return val unchanged.
			return (val + this.aval) * this.pval;
		}
		
		/// <summary>
		/// default(Result) has a null key and tests false.
		/// </summary>
		public static implicit operator bool(Result rs)
		{
			return rs.key != null;
		}
	}

	public string	key { get {
			return hash["key"];
		}
	}
	public bool	absolute { get {
			return hash.Int("abs") == 1;
		}
	}
	public bool	scroll { get {
			return hash.Int("scr") == 1;
		}
	}

	public int[]	wheres { get {
			return hash.IntArray("wheres");
		}
	}
	public int[]	dsts { get {
			return hash.IntArray("dsts");
		}
	}
	
	public bool	unit_per { get {
			return hash["unit"] == "%";
		}
	}

	private static ResourceStrings	resource_datas = null;
	public static void	ClearResourceStrings()
	{
		resource_datas = null;
	}
	public static ResourceStrings	GetResourceStrings()
	{
		if(resource_datas == null) {
			var	resnow = (string) SavePath.DeSerialize("pskills.txt", "serverterms");
			if(resnow != null) {
				resource_datas = ResourceStrings.Parse(resnow);
			}
			// Falls back to the bundled table when nothing is stored or parsing gives null.
			if(resource_datas == null) {
				resource_datas = new ResourceStrings(RESOURCE_DATA);
			}
		}
		return resource_datas;
	}
}

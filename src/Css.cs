/*
 * Parses CSS text into rule blocks and indexes them by the rightmost key of each selector, so that
 * GetHashBlockList can return candidate rule lists for an element without scanning every rule.
 * Parse strips comments and splits the text into selector/body blocks. It parses each body once
 * into Styles and registers one BlockOrder per comma-separated selector; @font-face blocks instead
 * load a font into fontFaces. Marge appends another sheet's blocks and fonts into this one. Every
 * constructor runs init_hash first, so each KeyType bucket exists before Add, Marge or a lookup
 * indexes into it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using UnityEngine;


namespace XmlLayout
{
	public class Css
	{
        /// <summary>
        /// コメントを正規表現で捨てる
        /// </summary>
        private const string COMMENT_PREG = @"/\*[\s\S]*?\*/";

        //ブロック内のプロパティを分解
        private const string BLOCK_PREG = @"\s*((?>[^;{}]+))\s*{\s*([\s\S]*?)\s*}";



        /// <summary>
        /// 読み込み元のファイル
        /// </summary>
        public File uri;
		
        /// <summary>
        /// Bucket per key type, then per key value, then rules in insertion order. For example,
        /// "div .item" is stored under Class → "item".
        /// </summary>
        public Dictionary<CssSelector.OrderList.HashKey.KeyType, Dictionary<string, List<BlockOrder>>> blockhash;

        /// <summary>
        /// Stays null until a font-face block loads a font or Marge brings in fonts.
        /// </summary>
        Dictionary<string, UnityEngine.Font> fontFaces;

		/// <summary>
		/// The boolean result of Load is discarded here.
		/// </summary>
		public Css(File uri)
		{
			init_hash();
			Load(uri);
		}
		
        public Css()
		{
			init_hash();
		}

        public Css(File owner_uri, string buf)
        {
            init_hash();
            // The uri is set before Parse because Parse hands it to every Styles it creates.
            this.uri = owner_uri;
            
            Parse(buf);
        }
		

		/// <summary>
		/// Creates one empty dictionary per KeyType. Add and GetHashBlockList index blockhash by
		/// key type directly and would throw KeyNotFoundException for a missing bucket.
		/// </summary>
		void init_hash()
		{
			if(blockhash == null)
			{
                blockhash = new Dictionary<CssSelector.OrderList.HashKey.KeyType, Dictionary<string, List<BlockOrder>>>();
                Array values = System.Enum.GetValues(typeof(CssSelector.OrderList.HashKey.KeyType));
                foreach (CssSelector.OrderList.HashKey.KeyType key in values)
                {
                    blockhash.Add(key, new Dictionary<string, List<BlockOrder>>());
                }
			}
		}
		
		
        /// <summary>
        /// Returns false when the file text is null; uri is already replaced by then, but no blocks
        /// are added.
        /// </summary>
        public bool Load(File luri)
        {
            this.uri = luri;
            string buf = uri.text;
            if (buf == null) return false;

            Parse(buf);
            
            return true;
        }
		
		
        /// <summary>
        /// Appends without checking for duplicates, so rules keep their source order within each
        /// key.
        /// </summary>
        public void Add(BlockOrder blockorder)
        {
            CssSelector.OrderList.HashKey hash = blockorder.orderlist.key;
            Dictionary<string, List<BlockOrder>> dict = blockhash[hash.keytype];
            if(dict.ContainsKey(hash.val) == false) dict.Add(hash.val, new List<BlockOrder>());

            List<BlockOrder> orders = dict[hash.val];
            orders.Add(blockorder);
        }


        /// <summary>
        /// The same BlockOrder and Font instances are added, not copies, and fonts with an existing
        /// name overwrite it. The self check avoids enumerating lists while appending to them.
        /// </summary>
        public void Marge(Css css)
        {
            if (css == this) return;

            foreach (KeyValuePair<CssSelector.OrderList.HashKey.KeyType, Dictionary<string, List<BlockOrder>>> kvp in css.blockhash)
            {
                Dictionary<string, List<BlockOrder>> blocks = kvp.Value;
                Dictionary<string, List<BlockOrder>> blocks_base = blockhash[kvp.Key];

                foreach (KeyValuePair<string, List<BlockOrder>> kvp2 in blocks)
                {
                    if (blocks_base.ContainsKey(kvp2.Key) == false) blocks_base.Add(kvp2.Key, new List<BlockOrder>());

                    List<BlockOrder> orders = kvp2.Value;
                    List<BlockOrder> orders_base = blocks_base[kvp2.Key];
                    foreach (BlockOrder order in orders)
                    {
                        orders_base.Add(order);                                
                    }
                }
            }

            if (css.fontFaces != null) {
                if (this.fontFaces == null) {
                    fontFaces = new Dictionary<string, UnityEngine.Font>();
                }

                foreach (var kvp in css.fontFaces) {
                    fontFaces[kvp.Key] = kvp.Value;
                }
            }
        }




        /// <summary>
        /// Tries the exact name first; if it starts with a quote, the first and last characters are
        /// removed and the lookup is tried again, e.g. "'Noto'" becomes Noto.
        /// </summary>
        public UnityEngine.Font GetFont(string font_name) {
            if (this.fontFaces != null) {
                UnityEngine.Font obj = null;
                if (fontFaces.TryGetValue(font_name, out obj)) {
                    return obj;
                }
                else if (font_name[0] == '"' || font_name[0] == '\'') {
                    font_name = font_name.Substring(1, font_name.Length - 2);
                    if (fontFaces.TryGetValue(font_name, out obj)) {
                        return obj;
                    }
                }
            }

            return null;
        }


       /// <summary>
       /// Lists come back in this order: universal, tag, each class in the given order, then id.
       /// They are the live lists held in blockhash. Tag names are stored lowercased by
       /// CssSelector, so tag must be lowercase to match.
       /// </summary>
       public List<List<BlockOrder>> GetHashBlockList(string tag, string id, string[] classes)
        {            
            List<List<BlockOrder>> list = new List<List<BlockOrder>>();                

            //すべての要素
            if (blockhash[CssSelector.OrderList.HashKey.KeyType.All].ContainsKey("*")) list.Add(blockhash[CssSelector.OrderList.HashKey.KeyType.All]["*"]);
            //タグ
            if (tag != null && blockhash[CssSelector.OrderList.HashKey.KeyType.Tag].ContainsKey(tag)) list.Add(blockhash[CssSelector.OrderList.HashKey.KeyType.Tag][tag]);

            if(classes != null)
            {
                //クラス
                foreach (string key in classes)
                {
                    if (blockhash[CssSelector.OrderList.HashKey.KeyType.Class].ContainsKey(key))
                        list.Add(blockhash[CssSelector.OrderList.HashKey.KeyType.Class][key]);
                }
            }

            //ID
            if (id != null && blockhash[CssSelector.OrderList.HashKey.KeyType.Id].ContainsKey(id))
                list.Add(blockhash[CssSelector.OrderList.HashKey.KeyType.Id][id]);
            
            return list;
        }




        /// <summary>
        /// Pairs one comma-separated alternative with its block's Styles. The alternatives of "a, b
        /// { … }" share a single Styles object.
        /// </summary>
        public class BlockOrder
        {
            public CssSelector.OrderList orderlist;
            public Styles  styles;
            public CssSelector selector;

            public BlockOrder(CssSelector.OrderList lorderlist, Styles lstyles)
            {
                orderlist = lorderlist;
                styles = lstyles;
                selector = new CssSelector(orderlist);
            }
        }


        /// <summary>
        /// The copy constructor copies references, so both blocks share the selector and the
        /// styles.
        /// </summary>
        [System.Serializable]
        public class Block
        {
            public CssSelector selector;
            public Styles styles;

            public Block() { 
            }

            public Block(Css.Block block) {
                this.selector = block.selector;
                this.styles = block.styles;
            }

            public override string ToString()
            {
                return selector + " {\n" + styles + "\n}";
            }
        }


        /// <summary>
        /// CSSテキストを解析して登録
        /// </summary>
        /// <param name="buf"></param>
        public void Parse(string buf)
        {
            // Comments go first so that braces or semicolons inside them cannot split or end a
            // block.
            buf = Regex.Replace(buf, COMMENT_PREG, string.Empty);
            // Group 1 is the selector text before "{", which may contain no ";", "{" or "}". Group
            // 2 is the body, which ends at the first closing brace.
            MatchCollection matches = Regex.Matches(buf, BLOCK_PREG);

            foreach (Match match in matches)
            {
                var selector = new CssSelector(match.Groups[1].Value);
                var styles = new Styles(uri);
                styles.Parse(match.Groups[2].Value);

                // Rules without an "@" step are indexed; at-rule blocks are never added to
                // blockhash.
                foreach (var orderlist in selector.orders) {
                    var rule = orderlist.rule;

                    if (rule == null) {
                        Add(new BlockOrder(orderlist, styles));                     
                        continue;
                    }

                    // Only font-face is handled; blocks with any other at-rule are discarded.
                    switch (rule.place) {
                        case "font-face":
                        {
                            UnityEngine.Font font = null;

                            // A src file takes priority; otherwise the font-family text is used as
                            // a file path. The font is stored under the font-family text when
                            // present, otherwise under the font's own name.
                            var buf_src = (StyleValueFile)styles["src"];
                            var buf_font_family = styles["font-family"];

                            if (buf_src != null && buf_src is StyleValueFile && (File)buf_src != null) {
                                var uri = (File)buf_src;
                                font = uri.font;
                            }
                            else if (buf_font_family != null) {
                                var uri = new File((string)buf_font_family);
                                font = uri.font;
                            }

                            if (font != null) {
                                string key = null;
                                if (buf_font_family != null) {
                                    key = (string)buf_font_family;
                                }
                                else {
                                    key = font.name;
                                }

                                if (this.fontFaces == null) {
                                    this.fontFaces = new Dictionary<string, UnityEngine.Font>();
                                }

                                this.fontFaces[key] = font;
                            }

                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Lists only selector paths, one per line, grouped by key type and key; styles are not
        /// printed.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach(KeyValuePair<CssSelector.OrderList.HashKey.KeyType, Dictionary<string, List<BlockOrder>>> kvp in blockhash)
            {
                foreach(KeyValuePair<string, List<BlockOrder>> kvp2 in kvp.Value)
                {
                    foreach(BlockOrder order in kvp2.Value)
                    {
                        sb.Append(order.orderlist);
                        sb.AppendLine();
                    }
                }
            }
            return sb.ToString();
        }
	}
}

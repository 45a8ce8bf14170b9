/*
 * Parses CSS selector text into one OrderList per comma-separated alternative. Each OrderList is a
 * sequence of Order steps (tag, id, class, attribute, pseudo or at-rule), each with the combinator
 * before it. OrderList derives a specificity score and, from its rightmost tag, class or id, the
 * HashKey that Css uses for bucketing. ToString rebuilds selector text from the parsed steps.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;

namespace XmlLayout
{
    /// <summary>
    /// CSSの要素を解析して扱いやすくする
    /// </summary>
    public class CssSelector
    {
        /// <summary>
        /// セレクタ正規表現
        /// </summary>
        private const string SELECTOR_PREG = @"\s*?(?:([>+~\s])\s*){0,1}(?:(?:(?:(:)((?>[\w\-_]+))(?:\((?:\s*(?:([+\-\dn\s]+))\s*)\)){0,1})|(?:\[(((?>[^\]""'])|""[^""]*""|'[^']*')*)\])|([\.#@]{0,1})((?>[^>:+~\.#\[\s]+))))";

        /// <summary>
        /// 属性様フォーマット正規表現
        /// </summary>
        private const string ATTR_PREG = @"^\s*(.+?)\s*(?:([~|\*\^\$]{0,1}=)\s*([""'])([^\3]*)(\3)){0,1}\s*$";

                
        /// <summary>
        /// Holds one OrderList per comma-separated alternative; both constructors set it.
        /// </summary>
        public List<OrderList> orders;

        /// <summary>
        /// Wraps an existing list without parsing it; the list object is shared, not copied.
        /// </summary>
        public CssSelector(OrderList orderlist)
        {
            orders = new List<OrderList>();
            orders.Add(orderlist);
        }
        
        public CssSelector(string buf)
        {
            Parse(buf);
        }


        /// <summary>
        /// Replaces any earlier result; each SELECTOR_PREG match becomes exactly one Order, because
        /// the pattern requires a pseudo, an attribute or a name.
        /// </summary>
        public void Parse(string buf)
        {
            orders = new List<OrderList>(); 
            
            //カンマで区切る
            string[] blockselectors = Regex.Split(buf, @"\s*,\s*");
            // "a , b" splits into "a" and "b", so each alternative gets its own OrderList.
            foreach (string blockselector in blockselectors)
            {
                //1ブロック
                OrderList orderlist = new OrderList();
                
                // For "div > .x" the first match is tag "div"; the second has joint ">" and class
                // "x". The lazy leading whitespace lets the combinator group take ">" instead of
                // the space.
                MatchCollection matches = Regex.Matches(blockselector, SELECTOR_PREG);
                foreach(Match match in matches)
                {
                    var groups = match.Groups;

                    var order = new CssSelector.Order();

                    // The first step, or one written directly after another as in "div.x", has no
                    // combinator, so its joint stays null.
                    if (groups[1].Success)
                    {
                        order.joint = groups[1].Value;
                    }


                    if (groups[8].Success)
                    {
                        order.place = groups[8].Value;

                        // Group 7 always succeeds alongside group 8 because it may match empty, so
                        // a name with no prefix falls to default and becomes a lowercased tag.
                        if (groups[7].Success)
                        {
                            switch (groups[7].Value)
                            {
                                case "#":
                                    order.search_type = CssSelector.Order.SearchType.Id;
                                    break;
                                case ".":
                                    order.search_type = CssSelector.Order.SearchType.Class;
                                    break;
                                case "@":
                                    // "@font-face" gives place "font-face" with rule set;
                                    // search_type stays None.
                                    order.rule = true;
                                    break;
                                default:
                                    order.search_type = CssSelector.Order.SearchType.TagName;
                                    order.place = order.place.ToLower();
                                    break;
                            }
                        }
                    }

                    // [type="text"] gives key "type", oper "=" and val "text" without quotes. A
                    // bare [disabled] sets only the key, leaving oper null.
                    if (groups[5].Success)
                    {
                        var attr_match = Regex.Match(groups[5].Value, ATTR_PREG);
                        if (attr_match.Success)
                        {
                            order.search_type = CssSelector.Order.SearchType.Attribute;
                            order.attribute = new CssSelector.Order.OrderAttribute();

                            order.attribute.key = attr_match.Groups[1].Value;
                            // Clearing joint means ToString prints no combinator before this step.
                            order.joint = null;

                            if (attr_match.Groups[2].Success)
                            {
                                order.attribute.oper = attr_match.Groups[2].Value;
                                order.attribute.val = attr_match.Groups[4].Value;

                                switch (attr_match.Groups[2].Value)
                                {
                                    case "=":
                                        //属性値が完全一致
                                        break;
                                    case "~=":
                                        break;
                                    case "|=":
                                        break;
                                    case "*=":
                                        break;
                                    case "^=":
                                        break;
                                    case "$=":
                                        break;
                                }
                            }
                            else
                            { 
                                //属性が存在する
                            }
                        }
                    }

                    // ":nth-child(2N+1)" gives place "nth-child" and val "2n+1"; both are
                    // lowercased.
                    if (groups[3].Success)
                    {
                        order.search_type = CssSelector.Order.SearchType.Virtual;
                        order.place = groups[3].Value.ToLower();
                        if (groups[4].Success)
                        {
                            order.val = groups[4].Value.ToLower();
                        }
                        order.joint = null;
                    }

                    orderlist.Add(order);
                }

                orders.Add(orderlist);       
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(); 
            // Alternatives are joined with ", ", and each Order prints its own joint.
            for (int i = 0; i < orders.Count; i++)
            {
                foreach (var order in orders[i])
                {
                    sb.Append(order.ToString());
                }

                if (i != orders.Count - 1) sb.Append(", ");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Orderのパスを保持するクラス
        /// </summary>
        [System.Serializable]
        public class OrderList : List<Order>
        {
            public OrderList() : base() { }

            /// <summary>
            /// Sums the step scores, e.g. "div#main .item" gives 1 + 100 + 10 = 111.
            /// </summary>
            public int point
            {
                get
                {
                    int p = 0;
                    foreach (var order in this)
                    {
                        p += order.point;
                    }
                    return p;
                }
            }

            /// <summary>
            /// Returns the first at-rule step, or null when there is none.
            /// </summary>
            public Order rule
            {
                get
                {
                    foreach (var order in this)
                    {
                        if (order.rule) return order;
                    }
                    return null;
                }
            }

            /// <summary>
            /// Walks from the last step backwards and stops at the first class, id or tag step,
            /// skipping attribute, pseudo and at-rule steps. "#nav a:hover" gives Tag "a", "div.x"
            /// gives Class "x", and "[href]" or ".x *" falls back to All "*".
            /// </summary>
            public HashKey key
            {
                get
                {
                    HashKey hash = new HashKey();

                    for (int i = Count - 1; 0 <= i; i--)
                    {
                        Order order = this[i];

                        switch (order.search_type)
                        {
                            case Order.SearchType.Class:
                                hash.keytype = HashKey.KeyType.Class;
                                hash.val = order.place;
                                return hash;
                            case Order.SearchType.Id:
                                hash.keytype = HashKey.KeyType.Id;
                                hash.val = order.place;
                                return hash;
                            case Order.SearchType.TagName:
                                if (order.place == "*")
                                {
                                    hash.keytype = HashKey.KeyType.All;
                                }
                                else
                                {
                                    hash.keytype = HashKey.KeyType.Tag;
                                }
                                hash.val = order.place;
                                return hash;
                        }
                    }


                    hash.keytype = HashKey.KeyType.All;
                    hash.val = "*";
                    return hash;
                }
            }

            /// <summary>
            /// The bucket a rule is filed under in Css.blockhash: a key type and its value.
            /// </summary>
            [Serializable]
            public class HashKey
            {
                public string val;
                public KeyType keytype;

                public HashKey() { }

                public enum KeyType
                {
                    All,
                    Tag,
                    Class,
                    Id,
                }
            }

        }


        /// <summary>
        /// CSS構文を1つの命令単位に分解したデータ
        /// </summary>
        [System.Serializable]
        public class Order
        {
            /// <summary>
            /// Set only for steps written with an "@" prefix.
            /// </summary>
            public bool rule = false;
            public SearchType search_type;
            /// <summary>
            /// 半角空白・「>」・「+」・「~」
            /// </summary>
            public string joint;
            /// <summary>
            /// セレクタ
            /// </summary>
            public string place;
            /// <summary>
            /// 関数引数
            /// </summary>
            public string val;
            public OrderAttribute attribute;

            public Order() { }

            /// <summary>
            /// An id scores 100, a class or attribute 10, a tag or pseudo 1. The universal tag and
            /// None score 0.
            /// </summary>
            public int point
            {
                get
                {
                    switch (search_type)
                    {
                        case SearchType.Id:
                            return 100;
                        case SearchType.Class:
                            return 10;
                        case SearchType.TagName:
                            if (place != "*") return 1;
                            break;
                        case SearchType.Attribute:
                            return 10;
                        case SearchType.Virtual:
                            return 1;
                    }
                    return 0;
                }
            }

            /// <summary>
            /// Joint, prefix, place and argument are concatenated in that order, e.g. joint "&gt;"
            /// and class "x" give "&gt;.x", and a pseudo with val gives ":nth-child(2n+1)".
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                if (joint != null) sb.Append(joint);

                switch (search_type)
                {
                    case SearchType.Id:
                        sb.Append("#");   
                        break;
                    case SearchType.Class:
                        sb.Append(".");   
                        break;
                    case SearchType.TagName:
                        break;
                    case SearchType.Attribute:
                        sb.Append("[");
                        sb.Append(attribute.key);
                        if (attribute.oper != null)
                        {
                            sb.Append(attribute.oper);
                            sb.Append(attribute.val);
                        }
                        sb.Append("]");
                        break;
                    case SearchType.Virtual:
                        sb.Append(":");
                        break;
                }

                if (place != null) sb.Append(place);

                if (val != null)
                {
                    sb.Append("(");
                    sb.Append(val);
                    sb.Append(")");
                }

                return sb.ToString();
            }

            public class OrderAttribute
            {
                public string key;
                public string oper;
                public string val;

                public OrderAttribute() { }
            }

            /// <summary>
            /// None is the default and stays on at-rule steps, so they score 0 and are skipped by
            /// key.
            /// </summary>
            public enum SearchType
            {
                None,
                Id,
                Class,                
                TagName,
                Attribute,
                Virtual,
            }
        }
    }
}

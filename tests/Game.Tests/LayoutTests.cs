using UnityEngine;
using Xunit;

public class LayoutTests
{
	[Fact]
	public void StylesheetsAndTextureFragmentsReadAsWritten()
	{
		// a font-face without a file, pixel units, a single-quoted attribute
		var css = new XmlLayout.Css(null, "@font-face { font-family: none; } #a { height: 16px; left: 8px; }");
		Assert.Equal("height:16px; left:8px; ", css.blockhash[XmlLayout.CssSelector.OrderList.HashKey.KeyType.Id]["a"][0].styles.ToString());
		Assert.Equal("[type=a]", new XmlLayout.CssSelector("[type='a']").ToString());
		// a piece of a 1024 x 2048 texture: right by its width, bottom by its height
		var rect = new XmlLayout.File("resources:/UIs/imgs/parts.png#right:256;bottom:512").texture.rect;
		// 256 / 1024 = 0.25 taken off the width leaves 0.75. 512 / 2048 = 0.25 raises y to 0.25
		// and leaves a height of 0.75.
		Assert.Equal(new Rect(0, 0.25f, 0.75f, 0.75f), rect);
	}
}

using System.Xml.XPath;
using XmlLayout;
using XmlLayout.Extension;
using XmlLayout.Loader;
using XmlLayout.TouchEvent;
using XmlLayout.Animation;
using UnityEngine;
using UnityEngine.UI;
using GameParameter;

public class LayoutCompose : LayoutPanel
{

}

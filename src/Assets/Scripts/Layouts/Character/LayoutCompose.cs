/*
 * A panel type that adds no behaviour to LayoutPanel.
 */
using System.Xml.XPath;
using XmlLayout;
using UnityEngine;

public class LayoutCompose : LayoutPanel
{

}

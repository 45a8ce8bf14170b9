using UnityEngine;
public class LayoutMailList : LayoutPanel {}

using UnityEngine;
public class LayoutList : LayoutPanel {}

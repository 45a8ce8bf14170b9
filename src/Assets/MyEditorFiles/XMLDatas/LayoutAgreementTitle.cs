/*
 * Agreement panel whose agree button stores the accepted hash, then opens the tutorial or, once
 * first cleared, the periphery loading.
 */
using UnityEngine;
using System.Security.Cryptography;

public class LayoutAgreementTitle : LayoutAgreement
{
	// touch
	protected override bool OnTouch(XmlLayout.DomNode node, TouchSide.Event evt)
	{
		if(node.id == "agree"){
			LayoutAgreement.SetAgreeHash();

			if(!Tutorial.Instance.is_firstcleared){
				Tutorial.Instance.GoTutorial();
			}else{
				LayoutLoading.Instance.Show("periphery");
			}

			return true;
		}
		
		return base.OnTouch(node, evt);
	}
}

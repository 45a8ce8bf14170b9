/*
 * Supplies the agreement text and tracks whether its current version was accepted. The text comes
 * from saved server terms or else the bundled agreement resource. Its MD5 hex digest is what
 * SetAgreeHash stores and CheckAgreeHash compares, so any change to the text makes CheckAgreeHash
 * false again.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

public class LayoutAgreement : LayoutInfoList
{
	// Callback when loading is finished
	protected override void OnReady()
	{
		// The base OnReady runs only at the end of the ready coroutine, 0.3 seconds later, once
		// the text is in place.
		StartCoroutine("ready");
	}
	
	public static string GetAgreementText()
	{
		// get agreement text
		string note = null;
		
		object agreement_str = SavePath.DeSerialize("agreement.txt", "serverterms");
		if(agreement_str != null){
			note = (string)agreement_str;
		}
		
		if(note == null){
			TextAsset text = (TextAsset)Resources.Load("agreement");
			note = text.text;
		}
		
		return note;
	}
	
	public static string GetAgreeHash()
	{
		string text = GetAgreementText();
		
		byte[] text_bytes = Encoding.UTF8.GetBytes(text);
		MD5CryptoServiceProvider cryptMD5 = new MD5CryptoServiceProvider();
		
		byte[] hash_bytes = cryptMD5.ComputeHash(text_bytes);
		StringBuilder builder = new StringBuilder();
		foreach (byte hash in hash_bytes) {
			// Two lowercase hex digits per byte turn the 16-byte digest into a 32-character
			// string.
			builder.Append(hash.ToString("x2"));
		}

		return builder.ToString();
	}
	
	public static bool CheckAgreeHash()
	{
		string agreement = (string)SavePath.DeSerialize("agreement");
		
		if(agreement != null && agreement == GetAgreeHash()){
			return true;
		}
		
		return false;
	}
	
	public static void SetAgreeHash()
	{
		SavePath.Serialize("agreement", GetAgreeHash());
	}
	
	private IEnumerator ready()
	{
		string note = GetAgreementText();
		
		yield return new WaitForSeconds(0.3f);
		
		//set text
		XmlLayout.DomNode text_node = doc.GetElementByClassName("info");
		text_node.domText.text = note;
		
		base.OnReady();
	}
}

/*
 * Shows one message in a panel, with the ready coroutine building the body text before the panel
 * becomes ready. Non-event presents not yet accepted get the text of Present() appended, after
 * loading the attached monster's image when there is one. Accepted presents get a red notice
 * instead, and non-present messages are marked accepted on opening. Event messages lose the submit
 * button and hand the message to the ranking node; other messages lose the ranking node. A second
 * coroutine then keeps the scroll wrapper's height matched to the rendered text.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LayoutMessage : LayoutInfoList
{
    public LayoutMessage()
        : base()
    {
    }
    /// <summary>
    /// Reads the message stored on the node that opened this panel; LayoutPanel.OnTouch sets
    /// before_node when following an href.
    /// </summary>
    Messages.Message message { get { return (Messages.Message)before_node["message"]; } }

    protected override void OnReady()
    {
        // Readiness is deferred to the coroutine so the base OnReady runs only after any image
        // download.
        StartCoroutine("ready");
    }
    IEnumerator ready()
    {
        string note = message.note;
        if (message.is_present)
        {
            if (message.is_accepted)
            {
                note += "\n\n<color=red>すでに受け取り済みです</color>";
            }
            else if (!message.is_event)
            {
                if (message.monster != null)
                {
                    var imgs = new ServerData.IndividualFiles();
                    imgs.AddMonster(message.monster.no);
                    int waiting_img = 0;
                    // waiting_img is 0 while loading, 1 on success and 2 on failure, and is polled
                    // once per frame.
                    imgs.Load((bool success) =>
                                  {
                                      if (success)
                                          waiting_img = 1;
                                      else
                                          waiting_img = 2;
                                  });
                    while (waiting_img == 0)
                        yield return 0;
                    if (waiting_img == 2)
                    {
                        var alert = PanelChoice.Instance.CreateAlert();
                        alert.SetText("サーバーとの接続に失敗しました。");
                        alert.SetSubmit("ＯＫ", () =>
                                            {
                                                PanelChoice.Instance.Back();
                                            });
                        // On failure the panel never becomes ready; the alert's button only goes
                        // back.
                        yield break;
                    }
                }

                string present_str = message.Present();
                note += "\n\n" + present_str;
            }
        }
        else
        {
            message.Accept();
        }
        base.OnReady();
        doc.GetElementById("title-text").domText.text = message.title;
        var text_node = doc.GetElementByClassName("info");
        text_node.domText.text = note;
        if (message.is_event)
        {
            doc.GetElementById("submit").Remove();
            doc.GetElementById("ranking")["message"] = message;
        }
        else
        {
            doc.GetElementById("ranking").Remove();
        }
        StartCoroutine("text_height");
    }
    IEnumerator text_height()
    {
        XmlLayout.DomNode text = doc.GetElementByClassName("info");
        XmlLayout.DomNode scroll = doc.GetElementByClassName("info-wrapper");
        var old_height = 0.0f;
        while (true)
        {
            // Rendered bounds divided by zoom give the height in layout units; the wrapper is
            // resized only when this changes, and the loop runs for the panel's lifetime.
            var height = text.renderer.bounds.size.y / text.zoom;
            if (height != old_height)
            {
                scroll.innerStyles.Add("height", height + "");
                scroll.cache.parent.SendRedraw(XmlLayout.DomNode.Redraw.Cache);
                old_height = height;
            }
            yield return 0;
        }
    }

    protected override bool OnTouch(XmlLayout.DomNode node, TouchSide.Event evt)
    {
        if (node.id == "submit" || node.id == "cancel")
        {
            PanelChoice.Instance.Back();
            return true;
        }
        else
        {
            return base.OnTouch(node, evt);
        }
    }
}

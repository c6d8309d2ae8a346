/*
 * A modal alert with a confirm button and an optional cancel button. ShowDialog fills in the text
 * and stores callbacks. Each button closes the view and then runs its callback. The cancel button
 * is shown only when a cancel callback is supplied.
 */
using System;
using Blocks.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Blocks
{
    public class UIGameAlertView:UIBaseView
    {
        public Text R_TitleTxt;
        public Text R_ContentTxt;
        public Text R_CancelTxt;
        public Text R_ConfirmTxt;
        public Button R_CancelBtn;
        public Button R_ConfirmBtn;
        
        private System.Action confirmCallBack = null;
        private System.Action cancleCallBack = null;
        
        private void Start()
        {
            R_ConfirmBtn.onClick.AddListener(OnClickConfirmButton);
            R_CancelBtn.onClick.AddListener(OnClickCancelButton);
        }

        private void OnClickConfirmButton()
        {
            // The view is closed before the callback runs, so a callback that opens another dialog
            // does so after this one is closed.
            UIManager.CloseView(this);
            if (confirmCallBack != null)
            {
                confirmCallBack();
            }
        }

        private void OnClickCancelButton()
        {
            UIManager.CloseView(this);
            if (cancleCallBack != null)
            {
                cancleCallBack();
            }
        }

        public void ShowDialog(string content, Action confirmFunc = null, Action cancelFunc = null,
            string titleTxt = null, string confirmTxt = null, string cancelTxt = null)
        {
            R_ContentTxt.text = content;
            confirmCallBack = confirmFunc;
            cancleCallBack = cancelFunc;
            // A null cancel callback hides the cancel button, which gives a dialog with a single
            // button. Null labels fall back to the default strings below.
            R_CancelBtn.gameObject.SetActive(cancelFunc != null);
            R_TitleTxt.text = titleTxt == null ? "提示" : titleTxt;
            R_ConfirmTxt.text = confirmTxt == null ? "确认" : confirmTxt;
            R_CancelTxt.text = cancelTxt == null ? "取消" : cancelTxt;
        }

        /// <summary>
        /// Clears callbacks and listeners so that destroyed buttons do not keep delegates that
        /// point back to this view.
        /// </summary>
        private void OnDestroy()
        {
            confirmCallBack = null;
            cancleCallBack = null;
            R_ConfirmBtn.onClick.RemoveListener(OnClickConfirmButton);
            R_CancelBtn.onClick.RemoveListener(OnClickCancelButton);
        }
    }   
}

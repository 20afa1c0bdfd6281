/*
 * Modal dialog that asks for the USB install password and confirms it with the verification
 * service before returning OK. Check sends the text off the UI thread and treats anything but a
 * boolean true in the ok field as a rejection. Service, network and other errors become a message
 * in the red label. The busy flag blocks re-entry and closing while a check runs. The password box
 * is cleared after each failure and when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class UsbPasswordForm : Form {
    readonly TextBox input = new TextBox();
    readonly Button ok = new Button();
    readonly Button cancel = new Button();
    readonly Label state = new Label();
    /// <summary>
    /// True only while Check awaits the service; FormClosing reads it to block closing.
    /// </summary>
    bool busy;

    public UsbPasswordForm() {
        Text = "USB 프린터 설치 · 암호 확인";
        Font = new System.Drawing.Font("맑은 고딕", 10F);
        ClientSize = new System.Drawing.Size(420, 190);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(new Label {
            Text = "USB 연결 프린터 설치는 암호가 필요합니다.\n담당자에게 받은 암호를 입력하세요.",
            Left = 16, Top = 14, Width = 388, Height = 44
        });
        input.SetBounds(16, 64, 388, 28);
        input.UseSystemPasswordChar = true;
        input.MaxLength = 64;
        input.TabIndex = 0;
        Controls.Add(input);
        state.SetBounds(16, 98, 388, 40);
        state.ForeColor = System.Drawing.Color.Firebrick;
        Controls.Add(state);
        ok.Text = "확인"; ok.SetBounds(196, 144, 100, 34); ok.TabIndex = 1; Controls.Add(ok);
        // Cancel closes the dialog through its DialogResult. The ok button has none, so OK is set
        // only by Check on success.
        cancel.Text = "취소"; cancel.SetBounds(304, 144, 100, 34); cancel.TabIndex = 2; cancel.DialogResult = DialogResult.Cancel;
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
        ok.Click += async (a, b) => await Check();
        // Escape and the close button are ignored while a check runs, so the dialog cannot return
        // in the middle of a request.
        FormClosing += (a, b) => { if (busy) b.Cancel = true; };
        FormClosed += (a, b) => input.Clear();
    }

    async Task Check() {
        // Stops a second Enter press or click from starting a parallel request.
        if (busy) return;
        var text = input.Text;
        // Empty input is rejected here without calling the service.
        if (text.Length == 0) { state.ForeColor = System.Drawing.Color.Firebrick; state.Text = "암호를 입력하세요."; return; }
        busy = true;
        ok.Enabled = cancel.Enabled = input.Enabled = false;
        state.ForeColor = System.Drawing.Color.Black;
        state.Text = "확인 중...";
        string failure = null;
        try {
            await Task.Run(() => {
                Dictionary<string, object> result = new NasClient().Call<Dictionary<string, object>>("/api/usb-install/verify",
                    new { password = text });
                object success;
                // A null result, a missing ok key, a non-boolean ok or false all become the same
                // failure, thrown inside the task and caught as NasApiException.
                if (result == null || !result.TryGetValue("ok", out success) || !(success is bool) || !((bool)success))
                    throw new NasApiException(0, "암호를 확인하지 못했습니다.");
            });
        } catch (NasApiException ex) {
            // A 401 carrying exactly that login message is read as the service lacking this check
            // and gets its own hint. Any other API error shows its own message.
            failure = ex.Status == 401 && ex.Message == "로그인하세요." ? "인증센터가 아직 USB 설치 암호를 지원하지 않습니다. 담당자에게 문의해 주세요." : ex.Message;
        } catch (WebException) {
            failure = "인증센터(인터넷)에 연결하지 못했습니다. 연결을 확인하고 다시 시도하세요.";
        } catch (Exception ex) {
            failure = "암호 확인 실패: " + ex.Message;
        } finally {
            // Drops the local copy of the password whatever the outcome.
            text = null;
        }
        // busy must be cleared before DialogResult is set, or FormClosing would cancel the close
        // that the assignment triggers.
        busy = false;
        if (failure == null) { DialogResult = DialogResult.OK; return; }
        ok.Enabled = cancel.Enabled = input.Enabled = true;
        state.ForeColor = System.Drawing.Color.Firebrick;
        state.Text = failure;
        // After a failure the field is emptied so the password is typed again.
        input.Clear();
        input.Focus();
    }
}

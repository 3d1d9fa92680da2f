/*
 * Makes a PictureBox act as a button by swapping its Image among three pictures as the mouse moves
 * and clicks. It shows the normal image on creation, on leave and on focus loss, the mouse-over
 * image on enter and release, and the mouse-down image on press. Setting ImageNormal also resizes
 * the control to that image.
 */
using System;


namespace Automation.Controls
{
    using System.Windows.Forms;

    public class ImageButton : PictureBox {
        /// <summary>
        /// Backing field for ImageNormal, which every reset to the normal state reads.
        /// </summary>
        System.Drawing.Image _normal = null;

        /// <summary>
        /// The image normally displayed on this button
        /// </summary>
        [System.ComponentModel.Category("Image Button"), System.ComponentModel.Description("The image normally displayed on this button")]
        public System.Drawing.Image ImageNormal { get { return _normal; } set { _normal = value; Image = _normal; if (_normal != null) this.Size = _normal.Size; } }
        /// <summary>
        /// The image displayed when user mouses over
        /// </summary>
        [System.ComponentModel.Category("Image Button"), System.ComponentModel.Description("The image displayed when user mouses over")]
        public System.Drawing.Image ImageMouseOver { get; set; }
        /// <summary>
        /// The image displayed when button is clicked
        /// </summary>
        [System.ComponentModel.Category("Image Button"), System.ComponentModel.Description("The image displayed when button is clicked")]
        public System.Drawing.Image ImageMouseDown { get; set; }

        public ImageButton() {
        }

        

        // Setup Events
        protected override void OnCreateControl() {
            base.OnCreateControl();
            // If ImageNormal is still null here, the control shows no image.
            Image = ImageNormal;
        }
        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
            // A null ImageMouseOver leaves the control blank while the pointer is over it.
            Image = ImageMouseOver;
            this.Refresh();
        }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            Image = ImageNormal;
            this.Refresh();
        }
        protected override void OnLostFocus(EventArgs e) {
            base.OnLostFocus(e);
            Image = ImageNormal;
            this.Refresh();
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            Image = ImageMouseDown;
            this.Refresh();
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            // Release assumes the pointer is still over the button; a later leave restores the
            // normal image.
            Image = ImageMouseOver;
            this.Refresh();
        }
    }
}

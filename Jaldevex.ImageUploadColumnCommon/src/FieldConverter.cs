/*
 * Renders a div holding a table with a Convert button that converts a list column in one of two
 * directions. When the helper has no field, a drop-down lists the list's fields that the helper
 * says can be converted, and clicking converts the chosen one to a Jaldevex column; when a field
 * is present, clicking converts that field to a custom column. The browser asks for confirmation
 * before posting back. Child controls are created during load so the click handler is attached
 * before postback events are raised, and pre-render then enables or disables the button from the
 * drop-down selection.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Jaldevex.ImageUploadColumnCommon
{
    /// <summary>
    /// Web controll which handling conversion betweeen field and JaldevexColumn.
    /// </summary>
    internal class FieldConverter : WebControl
    {
        #region Controls ...
        private Button _btnConvert;
        private DropDownList _columns;

        /// <summary>
        /// Supplies the list, the field being edited (null for a new field), the texts and the
        /// conversion operations.
        /// </summary>
        private ConvertFieldHelper _params;
        private HtmlTable _table;
        #endregion Controls ...

        public FieldConverter(ConvertFieldHelper convertParams)
        {
            this._params = convertParams;
        }

        #region Methods...
        #region Create child controls...
        private HtmlTableCell AddCell(HtmlTableRow row)
        {
            HtmlTableCell cell = new HtmlTableCell();
            // Every cell, like the table, gets the ms-authoringcontrols CSS class.
            cell.Attributes["class"] = "ms-authoringcontrols";
            row.Cells.Add(cell);
            return cell;
        }

        private HtmlTableCell AddRowWithCell()
        {
            HtmlTableRow row = new HtmlTableRow();
            this._table.Rows.Add(row);
            return this.AddCell(row);
        }

        protected override void CreateChildControls()
        {
            // Super
            base.CreateChildControls();

            // Child creation runs inside TryCatch.Run, as do the pre-render work and the click
            // handler.
            TryCatch.Run(() =>
            {
                // Returning the confirm result from onclick cancels the postback when the user
                // declines.
                const string JS_OnConvert_Confirm =
                    @"return confirm('{0}')";

                // Table
                this._table = new HtmlTable();
                this._table.ID = this.ID + "_tbl";
                this._table.Attributes["class"] = "ms-authoringcontrols";
                this._table.CellPadding = 1;
                this._table.CellSpacing = 1;
                // Input controls
                if (this.IsNewField)
                {
                    HtmlTableCell row = this.AddRowWithCell();
                    this._columns = new DropDownList();
                    this._columns.CssClass = "ms-input";
                    // The prompt item sits at index 0, so later checks treat only an index above 0
                    // as a chosen field.
                    this._columns.Items.Add(this._params.Convert_ListColumns_SelectColumn);
                    Utility.GoToAllFields(this._params.List.Fields, (SPField field) =>
                    {
                        if (null != field && this._params.CanFieldBeConvertedToJaldevexColumn(field))
                        {
                            // Item values are internal names, which the click handler uses to look
                            // the field up again.
                            ListItem item = new ListItem(field.Title, field.InternalName);
                            this._columns.Items.Add(item);
                        }
                    });
                    row.Controls.Add(this._columns);
                }

                // Convert button
                HtmlTableCell cell = this.IsNewField ? this.AddCell(this._table.Rows[0]) : this.AddRowWithCell();
                this._btnConvert = new Button();
                this._btnConvert.ID = "BtnConvert";
                this._btnConvert.Text = this._params.Convert_ButtonText;
                // Validators elsewhere on the page do not block the conversion postback.
                this._btnConvert.CausesValidation = false;
                this._btnConvert.CssClass = "ms-ButtonHeightWidth2";
                this._btnConvert.Click += new EventHandler(this.BtnConvert_Click);
                this._btnConvert.Attributes["onclick"] = string.Format(JS_OnConvert_Confirm, this._params.Convert_ConfirmMessage);
                cell.Controls.Add(this._btnConvert);

                this.Controls.Add(this._table);
            });
        }
        #endregion Create child controls...

        /// <summary>
        /// Initialize controls.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnLoad(EventArgs e)
        {
            // Creating children during load attaches the Click handler before postback events are
            // raised and makes sure the controls exist for OnPreRender.
            this.EnsureChildControls();

            // Super
            base.OnLoad(e);
        }

        /// <summary>
        /// Make property of control at Pre render stage.
        /// </summary>
        /// <param name="e">Event argument.</param>
        protected override void OnPreRender(EventArgs e)
        {
            // Super
            base.OnPreRender(e);

            TryCatch.Run(() =>
            {
                if (null == this._params.Field)
                {
                    // The server sets the initial disabled state and the onchange script keeps it
                    // in step in the browser; for example, choosing the prompt again disables the
                    // button.
                    if (0 < this._columns.SelectedIndex)
                        this._btnConvert.Attributes.Remove("disabled");
                    else
                        this._btnConvert.Attributes["disabled"] = "disabled";
                    this._columns.Attributes["onchange"] = string.Format("document.getElementById('{0}').disabled = ( 0 < this.selectedIndex ) ? '' : 'disabled';", this._btnConvert.ClientID);
                }
            });
        }

        #region Events...
        void BtnConvert_Click(object sender, EventArgs e)
        {
            TryCatch.Run(() =>
            {
                if (this.IsNewField)
                {
                    // A prompt selection, or an internal name that no longer resolves to a field,
                    // leaves the list unchanged.
                    if (0 < this._columns.SelectedIndex)
                    {
                        string key = this._columns.SelectedValue;
                        SPField field = Utility.GetFieldByInternalName(this._params.List.Fields, key);
                        if (null != field)
                        {
                            this._params.ConvertToJaldevexColumn(field);
                        }
                    }
                }
                else
                {
                    // With an existing field, the button converts that field to a custom column.
                    this._params.ConvertToCustomColumn(this._params.Field);
                }
            });
        }
        #endregion Events...
        #endregion Methods...

        #region Properties...

        /// <summary>
        /// Flag whether field is new
        /// </summary>
        private bool IsNewField
        {
            get
            {
                return null == this._params.Field;
            }
        }

        /// <summary>
        /// Tag key.
        /// </summary>
        protected override HtmlTextWriterTag TagKey
        {
            get
            {
                // The control renders as a div wrapping the table.
                return HtmlTextWriterTag.Div;
            }
        }
        #endregion Properties...
    }
}

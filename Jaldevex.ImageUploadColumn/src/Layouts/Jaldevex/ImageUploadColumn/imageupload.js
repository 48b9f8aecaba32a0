// Client functions of the Image Upload column: item form, list views and the column settings.

function ImageUpload_Show(id, show) {
    var el = document.getElementById(id);
    if (el) el.style.display = show ? "" : "none";
}

// Same rule as the field control's OnPreRender: the upload cell only for 2 (UploadNew),
// the description cell for all but 1 (Delete).
function ImageUpload_UpdateUploadOption(option, uploadCellId, descriptionCellId) {
    ImageUpload_Show(uploadCellId, option == 2);
    ImageUpload_Show(descriptionCellId, option != 1);
}

// Fits the loaded picture (drawn at 1x1) within the limits, keeping its aspect ratio;
// a limit of 0 leaves that axis free. Pictures are shrunk only, as on the server.
function ImageUpload_UpdateImage(img, maxWidth, maxHeight) {
    var w = img.naturalWidth, h = img.naturalHeight;
    if (!w) {
        var t = new Image();
        t.src = img.src;
        w = t.width;
        h = t.height;
    }
    if (!w || !h) return;
    var mw = parseInt(maxWidth, 10) || 0, mh = parseInt(maxHeight, 10) || 0, r = 1;
    if (mw > 0 && mw < w) r = mw / w;
    if (mh > 0 && mh < h * r) r = mh / h;
    img.style.width = Math.round(w * r) + "px";
    img.style.height = Math.round(h * r) + "px";
}

// Size editor: mode 1 shows the width/height table, 2 the maximum table, others neither.
function ImageUpload_OnImageSizeChanged(specifyTableId, limitTableId, mode) {
    ImageUpload_Show(specifyTableId, mode == 1);
    ImageUpload_Show(limitTableId, mode == 2);
}

// Enables the inputs inside the extension list only while the filter box is checked.
function UseFileExtensionFilterChanged(checkbox, divId) {
    var div = document.getElementById(divId), tags = ["input", "textarea", "select"];
    if (!div) return;
    for (var t = 0; t < tags.length; t++) {
        var els = div.getElementsByTagName(tags[t]);
        for (var i = 0; i < els.length; i++) els[i].disabled = !checkbox.checked;
    }
}

// Resize choice: the maximum size table shows only while "Yes" is checked.
function ImageUpload_CheckResize(radio, tableId, show) {
    if (radio.checked) ImageUpload_Show(tableId, show);
}

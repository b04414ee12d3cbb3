// The classic console's page script: helpers its components call through JS interop.

// Copies the text to the clipboard: through the Clipboard API where the page may use it, else
// through a hidden text area and the copy command (pages served over plain HTTP).
window.copyToClipboard = async function (text, fallback) {
    if (navigator.clipboard && window.isSecureContext) {
        try {
            await navigator.clipboard.writeText(text);
            return true;
        } catch (e) {
            if (!fallback) {
                return false;
            }
        }
    }
    const area = document.createElement("textarea");
    area.value = text;
    area.setAttribute("readonly", "");
    area.style.position = "fixed";
    area.style.left = "-9999px";
    document.body.appendChild(area);
    area.select();
    let copied = false;
    try {
        copied = document.execCommand("copy");
    } finally {
        document.body.removeChild(area);
    }
    return copied;
};

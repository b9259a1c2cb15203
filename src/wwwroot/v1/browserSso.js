// The browser half of UserManagementSession and BrowserSsoClient, imported from ModulePath.

// Saves what url answers as fileName. Returns null, or the error message when the download failed.
// A server-run session passes no token: its own cookie goes along instead.
export async function download(url, token, fileName) {
  try {
    const response = await fetch(url, token ? { headers: { Authorization: `Bearer ${token}` } } : {});
    if (!response.ok) return `The download failed (${response.status} ${response.statusText}).`;
    const link = document.createElement("a");
    link.href = URL.createObjectURL(await response.blob());
    link.download = fileName;
    link.click();
    setTimeout(() => URL.revokeObjectURL(link.href));
    return null;
  } catch (error) {
    return `The download failed: ${error.message}`;
  }
}

let expiryWatch;

// At expiresAt (Unix seconds) the tab goes to the sign-in page, which brings it back here afterwards.
// One watch a tab: a later call replaces the earlier one.
export function watchExpiry(loginPath, expiresAt) {
  clearTimeout(expiryWatch);
  expiryWatch = setTimeout(
    () => location.assign(`${loginPath}?returnUrl=${encodeURIComponent(location.href)}`),
    expiresAt * 1000 - Date.now());
}

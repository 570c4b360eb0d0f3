// Page helpers: copy to the clipboard and switch the colour theme (app.css reads data-theme).
window.msCopyText = text => navigator.clipboard.writeText(text);
window.msSetTheme = theme => document.documentElement.setAttribute('data-theme', theme);

document.addEventListener ("DOMContentLoaded", function () {
    document.title += " (loaded)";
});

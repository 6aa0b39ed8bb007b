// The functions PdfViewerService (Services/PdfViewerService.cs) calls. Each PdfViewer shows
// pdfjs/web/viewer.html in an iframe; that page sets window.PdfViewerApp, found here by the
// iframe's id.
window.PdfViewerInterop = (() => {
    const app = iframeId => document.getElementById(iframeId)?.contentWindow?.PdfViewerApp ?? null;

    return {
        initialize: iframeId => app(iframeId) !== null,

        async loadPdfFromBase64(iframeId, base64Data, initialPage) {
            const viewer = app(iframeId);
            if (!viewer) return false;
            // A file that is no PDF rejects with PDF.js's error, which PdfViewer shows.
            await viewer.open(base64Data, initialPage);
            return true;
        },

        navigateToPage: (iframeId, pageNumber) => app(iframeId)?.goToPage(pageNumber) ?? false,
        getCurrentPage: iframeId => app(iframeId)?.currentPage() ?? 0,
        getPageCount: iframeId => app(iframeId)?.pageCount() ?? 0,
        dispose: iframeId => { app(iframeId)?.close(); },
    };
})();

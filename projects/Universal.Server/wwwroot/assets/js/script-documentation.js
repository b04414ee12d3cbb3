// Draws the diagrams of a script's documentation (elements with the "mermaid" class). The diagram
// library is not shipped: when the page has it (window.mermaid) it draws them, otherwise each
// diagram stays as its source text, marked with the error message.
export async function renderMermaid(container, errorText) {
    if (!container) {
        return;
    }
    const diagrams = Array.from(container.querySelectorAll(".mermaid:not([data-rendered])"));
    for (const diagram of diagrams) {
        diagram.setAttribute("data-rendered", "true");
        try {
            if (!window.mermaid) {
                throw new Error("no diagram library");
            }
            await window.mermaid.run({ nodes: [diagram] });
        } catch (e) {
            diagram.style.whiteSpace = "pre";
            diagram.title = errorText;
            diagram.classList.add("mermaid-error");
        }
    }
}

const test = require("node:test");
const assert = require("node:assert");
const { inpageToUnicode, unicodeToInpage } = require("../src/ui/inpage.js");

const pairs = (...codes) => codes.flatMap((c) => (c === 0x0D ? [c] : [0x04, c]));
// آپ سَب ۱۹۸۴ and a line end: alef + madda, a zabar, word spaces, digits in display order
const TEXT = "\u0622\u067E \u0633\u064E\u0628 \u06F1\u06F9\u06F8\u06F4\n";
const BYTES = pairs(0x81, 0xB3, 0x83, 0x20, 0x92, 0xAB, 0x82, 0x20, 0xD4, 0xD8, 0xD9, 0xD1, 0x0D);

test("decodes InPage bytes to Unicode", () => {
    assert.strictEqual(inpageToUnicode(BYTES), TEXT);
});

test("encodes Unicode to InPage bytes", () => {
    assert.deepStrictEqual(Array.from(unicodeToInpage(TEXT)), BYTES);
});

test("skips unknown codes and keeps ASCII only inside Urdu text", () => {
    const bytes = [0x41, 0x42, 0x04, 0xF0, 0x43, 0x0D, 0x04, 0x82, 0x44, 0x09, 0x45, 0x0D, 0x46];
    assert.strictEqual(inpageToUnicode(bytes), "\n\u0628D\tE\n");
});

test("takes \\r\\n as one line end and both hamza forms as A3", () => {
    assert.deepStrictEqual(Array.from(unicodeToInpage("\u0628\r\n\u0626\u0621")), [0x04, 0x82, 0x0D, 0x04, 0xA3, 0x04, 0xA3]);
});

// InPage text encoding <-> Unicode Urdu. Each Urdu character is two bytes, 0x04 and a code byte;
// 0x0D ends a line, 0x09 is a tab and single bytes 0x20-0x7E are ASCII. Urdu digit runs are stored reversed.
(function (root) {
    var CODES = { 0x20: " ", 0xB6: "\u0624", 0xB8: "\u064A", 0xB9: "\u06C3", 0xC8: "\u0622", 0xCB: "\uFDF2",
        0xAB: "\u064E", 0xAA: "\u0650", 0xAC: "\u064F", 0xAD: "\u0651", 0xB1: "\u0652", 0xB3: "\u0653",
        0xBF: "\u0654", 0xBD: "\u0670", 0xC7: "\u064B", 0xA9: "\u0640", 0xF3: "\u06D4", 0xED: "\u060C",
        0xEE: "\u061F", 0xEA: "\u061B", 0xE9: ":", 0xDA: "!", 0xFC: ".", 0xF9: ",", 0xE2: "(", 0xE1: ")",
        0xFB: "[", 0xFA: "]", 0xFE: "\u2018", 0xFD: "\u2019", 0xF5: "-", 0xDE: "%", 0xDF: "/", 0xE4: "+",
        0xEC: "=", 0xE0: "\u2026" };
    var LETTERS = "\u0627\u0628\u067E\u062A\u0679\u062B\u062C\u0686\u062D\u062E\u062F\u0688\u0630\u0631\u0691\u0632" +
        "\u0698\u0633\u0634\u0635\u0636\u0637\u0638\u0639\u063A\u0641\u0642\u06A9\u06AF\u0644\u0645\u0646" +
        "\u06BA\u0648\u0626\u06CC\u06D2\u06C1\u06BE";
    var i;
    for (i = 0; i < LETTERS.length; i++) CODES[0x81 + i] = LETTERS[i];
    for (i = 0; i < 10; i++) CODES[0xD0 + i] = String.fromCharCode(0x06F0 + i);

    var BACK = { "\u0621": 0xA3 };
    Object.keys(CODES).forEach(function (code) {
        if (!(CODES[code] in BACK)) BACK[CODES[code]] = Number(code);
    });
    // Combined letters are stored as base + mark
    var SPLIT = { "\u0622": "\u0627\u0653", "\u0623": "\u0627\u0654", "\u0624": "\u0648\u0654", "\u06C2": "\u06C1\u0654" };

    function reverseDigits(text) {
        return text.replace(/[\u06F0-\u06F9]+/g, function (run) { return run.split("").reverse().join(""); });
    }

    function inpageToUnicode(bytes) {
        var out = "", urdu = false;
        for (var i = 0; i < bytes.length; i++) {
            var b = bytes[i];
            if (b === 0x04 && i + 1 < bytes.length) {
                var ch = CODES[bytes[++i]];
                if (ch) {
                    out += ch;
                    urdu = true;
                }
            } else if (b === 0x0D) {
                out += "\n";
                urdu = false;
            } else if (b === 0x09 || (urdu && b >= 0x20 && b <= 0x7E)) {
                out += String.fromCharCode(b);
            }
        }
        return reverseDigits(out).normalize("NFC");
    }

    function unicodeToInpage(text) {
        var out = [];
        var chars = reverseDigits(text.replace(/\r\n/g, "\n")).replace(/[\u0622\u0623\u0624\u06C2]/g, function (c) { return SPLIT[c]; });
        for (var i = 0; i < chars.length; i++) {
            var c = chars[i];
            if (c === "\n") out.push(0x0D);
            else if (c in BACK) out.push(0x04, BACK[c]);
            else if (c.charCodeAt(0) < 0x80) out.push(c.charCodeAt(0));
        }
        return new Uint8Array(out);
    }

    var api = { inpageToUnicode: inpageToUnicode, unicodeToInpage: unicodeToInpage };
    if (typeof module !== "undefined") module.exports = api;
    else root.InPage = api;
})(this);

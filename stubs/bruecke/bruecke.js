// Stand-in for the bridge script bruecke.js, which is not part of this project. It does what
// the window expects of it: reads bruecke.json, reports anlagen.xml to the Leitstelle every few
// seconds and writes the result to bruecke-status.txt (a rejected key to bruecke-fehler.txt).
'use strict';
const fs = require('fs');
const os = require('os');
const path = require('path');

const VERSION = '0.1.0-stub';
const ORDNER = process.env.LS25_BRUECKE_ORDNER || process.cwd();
const TAKT = 2000;

const konfig = JSON.parse(fs.readFileSync(path.join(ORDNER, 'bruecke.json'), 'utf8').replace(/^\uFEFF/, ''));
const name = konfig.name || os.hostname();
const modOrdner = konfig.ordner || path.join(os.homedir(), 'Documents', 'My Games', 'FarmingSimulator2025', 'modSettings', 'FS25_Brandmeldeanlage');

function stand() {
  return '(Stand ' + new Date().toTimeString().slice(0, 8) + ')';
}
function status(text) {
  fs.writeFileSync(path.join(ORDNER, 'bruecke-status.txt'), text + ' ' + stand() + '\n');
}

fs.writeFileSync(path.join(ORDNER, 'bruecke.pid'), String(process.pid));
console.log('LS25-Brücke ' + VERSION + ' als "' + name + '" für ' + konfig.leitstelle);
console.log('Mod-Ordner: ' + modOrdner);
// Under the window, stdin is a pipe from it: when the window goes, the bridge goes too.
if (process.env.LS25_BRUECKE_APP) process.stdin.on('end', () => process.exit(0)).resume();

let letzter = '';
async function melden() {
  let anlagen = null;
  try { anlagen = fs.readFileSync(path.join(modOrdner, 'anlagen.xml'), 'utf8'); } catch (e) { }
  try {
    const antwort = await fetch(konfig.leitstelle.replace(/\/+$/, '') + '/api/bruecke', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ name, schluessel: konfig.schluessel, anlagen }),
      signal: AbortSignal.timeout(10000)
    });
    if (antwort.status === 401 || antwort.status === 403) {
      const grund = 'Brücken-Schlüssel abgelehnt (HTTP ' + antwort.status + ') – Schlüssel in den Einstellungen prüfen';
      fs.writeFileSync(path.join(ORDNER, 'bruecke-fehler.txt'), grund + '\n');
      console.log(grund);
      process.exit(2);
    }
    if (!antwort.ok) throw new Error('HTTP ' + antwort.status);
    const daten = await antwort.json();
    if (daten.aktiv && daten.aktiv !== name) status('VERBUNDEN - in BEREITSCHAFT (aktiv: ' + daten.aktiv + ')');
    else status('VERBUNDEN');
    if (letzter !== 'ok') console.log('Mit der Leitstelle verbunden' + (anlagen === null ? ' (noch keine anlagen.xml)' : ''));
    letzter = 'ok';
  } catch (e) {
    status('KEINE VERBINDUNG: ' + e.message);
    if (letzter !== e.message) console.log('Keine Verbindung: ' + e.message);
    letzter = e.message;
  }
  setTimeout(melden, TAKT);
}
melden();

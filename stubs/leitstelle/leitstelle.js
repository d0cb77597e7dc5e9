// Stand-in for the Leitstelle server, which is not part of this project.
// Usage: node leitstelle.js PORT KEY
// Listens on 127.0.0.1:PORT and takes bridge reports (POST …/api/bruecke with name, schluessel
// and anlagen). A report with another key gets 401. The first bridge that reports is the active
// one; every answer names it.
'use strict';
const http = require('http');

const [port, schluessel] = process.argv.slice(2);
if (!port || !schluessel) {
  console.error('Aufruf: node leitstelle.js PORT SCHLUESSEL');
  process.exit(1);
}
let aktiv = null;

http.createServer((anfrage, antwort) => {
  let text = '';
  anfrage.on('data', (teil) => { text += teil; });
  anfrage.on('end', () => {
    let meldung = {};
    try { meldung = JSON.parse(text); } catch (e) { }
    const gueltig = meldung.schluessel === schluessel;
    console.log(new Date().toTimeString().slice(0, 8) + ' ' + anfrage.method + ' ' + anfrage.url + ' von "' + meldung.name + '"' +
      (gueltig ? '' : ' mit falschem Schlüssel') + (meldung.anlagen ? ', anlagen.xml ' + meldung.anlagen.length + ' Zeichen' : ''));
    if (!gueltig) {
      antwort.writeHead(401, { 'Content-Type': 'application/json' });
      antwort.end(JSON.stringify({ fehler: 'Schlüssel ungültig' }));
      return;
    }
    if (aktiv === null) aktiv = meldung.name;
    antwort.writeHead(200, { 'Content-Type': 'application/json' });
    antwort.end(JSON.stringify({ aktiv }));
  });
}).listen(Number(port), '127.0.0.1', () => console.log('Leitstelle (Stand-in) auf http://127.0.0.1:' + port));

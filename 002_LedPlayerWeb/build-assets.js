// Copies the third-party files the pages link from node_modules into wwwroot/lib
// (generated, not tracked). Run through `npm ci && npm run build`.
const fs = require('fs');
const path = require('path');

const files = [
  ['bootstrap/dist/css/bootstrap.min.css', 'bootstrap/dist/css/bootstrap.min.css'],
  ['@microsoft/signalr/dist/browser/signalr.min.js', 'signalr/signalr.min.js'],
  ['material-symbols/outlined.css', 'material-symbols/outlined.css'],
  ['material-symbols/material-symbols-outlined.woff2', 'material-symbols/material-symbols-outlined.woff2'],
];

for (const [from, to] of files) {
  const dest = path.join(__dirname, 'wwwroot', 'lib', to);
  fs.mkdirSync(path.dirname(dest), { recursive: true });
  fs.copyFileSync(path.join(__dirname, 'node_modules', from), dest);
  console.log('wwwroot/lib/' + to);
}

// SUSTITUTO (stand-in) del backend de Credicont, que no está en este repositorio. Node sin paquetes,
// solo lo que usa src/desktop/Programa.cs: escucha en 127.0.0.1:$PORT, deja su pid en
// $CREDICONT_HOME/api.pid, GET /health, POST /sistema/cerrar y los archivos de $PUBLIC_DIR.
const http = require('http');
const fs = require('fs');
const path = require('path');

const publico = process.env.PUBLIC_DIR || path.join(__dirname, '..', 'public');
fs.mkdirSync(process.env.CREDICONT_HOME, { recursive: true });
fs.writeFileSync(path.join(process.env.CREDICONT_HOME, 'api.pid'), String(process.pid));

http.createServer((req, res) => {
    const ruta = req.url.split('?')[0];
    if (req.method === 'GET' && ruta === '/health') {
        res.end('ok');
    } else if (req.method === 'POST' && ruta === '/sistema/cerrar') {
        res.end('cerrando', () => process.exit(0));
    } else if (req.method === 'GET') {
        const archivo = path.join(publico, path.normalize(ruta === '/' ? '/index.html' : ruta));
        fs.readFile(archivo, (err, datos) => {
            res.statusCode = err ? 404 : 200;
            if (archivo.endsWith('.html')) res.setHeader('Content-Type', 'text/html; charset=utf-8');
            res.end(err ? 'no encontrado' : datos);
        });
    } else {
        res.statusCode = 404;
        res.end();
    }
}).listen(Number(process.env.PORT), '127.0.0.1');

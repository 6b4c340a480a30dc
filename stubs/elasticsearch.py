#!/usr/bin/env python3
"""Stand-in for an Elasticsearch 7 cluster, for running ElasticHealthReporter where no cluster can be had.

python3 stubs/elasticsearch.py [CLUSTER_JSON] [PORT]   (defaults: stubs/cluster.json and 9200)

It serves on localhost only what the program asks for (GET /, /_cluster/state, /_nodes, /_cluster/health,
/_cat/indices), computed from the cluster file, which is read afresh on each request. The cluster file:
{"cluster_name": "groupid",
 "nodes": [{"name": "es-1", "host": "localhost", "roles": ["master", "data"]}],
 "indices": [{"index": "groupid-objects", "shards": 1, "replicas": 1, "docs": 120, "deleted": 4}]}
Shards are allocated as Elasticsearch does: a primary needs a data node, and each replica a data node other than
the ones holding the other copies of its shard.
"""
import hashlib, json, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

CLUSTER_FILE = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "cluster.json")
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 9200
VERSION = "7.17.5"
HEALTHS = ["green", "yellow", "red"]


def node_id(node):
    return hashlib.sha1(node["name"].encode()).hexdigest()[:22]


def data_nodes(cluster):
    return sum("data" in node["roles"] for node in cluster["nodes"])


def allocation(cluster):
    """Per index: (primaries assigned, copies assigned, copies unassigned, health)."""
    data = data_nodes(cluster)
    result = {}
    for index in cluster["indices"]:
        primaries = index["shards"] if data else 0
        replicas = index["shards"] * min(index["replicas"], max(data - 1, 0))
        unassigned = index["shards"] * (1 + index["replicas"]) - primaries - replicas
        health = "red" if primaries < index["shards"] else "yellow" if unassigned else "green"
        result[index["index"]] = (primaries, primaries + replicas, unassigned, health)
    return result


def root(cluster):
    return {"name": cluster["nodes"][0]["name"], "cluster_name": cluster["cluster_name"],
            "version": {"number": VERSION, "build_flavor": "default"}, "tagline": "You Know, for Search"}


def state(cluster):
    masters = [node_id(node) for node in cluster["nodes"] if "master" in node["roles"]]
    return {"cluster_name": cluster["cluster_name"], "master_node": masters[0] if masters else None}


def nodes(cluster):
    return {"cluster_name": cluster["cluster_name"],
            "nodes": {node_id(node): {"name": node["name"], "host": node["host"], "ip": "127.0.0.1",
                                      "version": VERSION, "roles": node["roles"]} for node in cluster["nodes"]}}


def health(cluster):
    indices = allocation(cluster).values()
    return {"cluster_name": cluster["cluster_name"],
            "status": max((h for _, _, _, h in indices), key=HEALTHS.index, default="green"),
            "timed_out": False,
            "number_of_nodes": len(cluster["nodes"]),
            "number_of_data_nodes": data_nodes(cluster),
            "active_primary_shards": sum(p for p, _, _, _ in indices),
            "active_shards": sum(a for _, a, _, _ in indices),
            "unassigned_shards": sum(u for _, _, u, _ in indices)}


def cat_indices(cluster):
    shards = allocation(cluster)
    return [{"index": index["index"], "health": shards[index["index"]][3], "status": "open",
             "pri": str(index["shards"]), "rep": str(index["replicas"]),
             "docs.count": str(index["docs"]), "docs.deleted": str(index["deleted"])} for index in cluster["indices"]]


ROUTES = {"/": root, "/_cluster/state": state, "/_nodes": nodes, "/_cluster/health": health, "/_cat/indices": cat_indices}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0].rstrip("/") or "/"
        if path in ROUTES:
            with open(CLUSTER_FILE) as f:
                status, body = 200, ROUTES[path](json.load(f))
        else:
            status, body = 404, {"error": {"type": "resource_not_found_exception", "reason": "no handler for " + path}, "status": 404}
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("X-elastic-product", "Elasticsearch")
        self.send_header("Content-Type", "application/json; charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("localhost", PORT), Handler).serve_forever()

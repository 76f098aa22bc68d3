create table if not exists media(
    id integer primary key,
    path text not null,
    name text not null,
    size integer not null,
    writetime integer not null,
    regtime integer not null,
    count integer not null,
    length integer not null,
    playtime integer not null,
    type text not null,
    tag text not null,
    desc text not null,
    comment text not null,
    yomi text not null,
    roma text not null
);
create index if not exists media_path on media(path);

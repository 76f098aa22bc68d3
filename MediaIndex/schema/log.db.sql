create table if not exists log(
    time text not null,
    level text not null,
    message text not null
);
